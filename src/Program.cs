/*
 * Checks from the command line whether a COM class can be instantiated in this process. Main reads
 * a CLSID and an optional CLSCTX from the arguments, prints them with the process bitness, then
 * calls CoCreateInstance through P/Invoke. It reports either "Success" or the message of the
 * exception built from a failing HRESULT. With no arguments it prints usage and exits.
 */
using System;
using System.Runtime.InteropServices;

namespace ComCreateTest
{
    // https://docs.microsoft.com/en-us/windows/desktop/midl/clsctx
    // https://docs.microsoft.com/en-us/windows/desktop/api/wtypesbase/ne-wtypesbase-tagclsctx
    public enum CLSCTX : uint
    {
        /// <summary>
        /// Values are single bits that callers OR together; the last three members are such
        /// combinations.
        /// </summary>
        CLSCTX_INPROC_SERVER = 0x1,
        CLSCTX_INPROC_HANDLER = 0x2,
        CLSCTX_LOCAL_SERVER = 0x4,
        CLSCTX_INPROC_SERVER16 = 0x8,
        CLSCTX_REMOTE_SERVER = 0x10,
        CLSCTX_INPROC_HANDLER16 = 0x20,
        CLSCTX_RESERVED1 = 0x40,
        CLSCTX_RESERVED2 = 0x80,
        CLSCTX_RESERVED3 = 0x100,
        CLSCTX_RESERVED4 = 0x200,
        CLSCTX_NO_CODE_DOWNLOAD = 0x400,
        CLSCTX_RESERVED5 = 0x800,
        CLSCTX_NO_CUSTOM_MARSHAL = 0x1000,
        CLSCTX_ENABLE_CODE_DOWNLOAD = 0x2000,
        CLSCTX_NO_FAILURE_LOG = 0x4000,
        CLSCTX_DISABLE_AAA = 0x8000,
        CLSCTX_ENABLE_AAA = 0x10000,
        CLSCTX_FROM_DEFAULT_CONTEXT = 0x20000,
        CLSCTX_ACTIVATE_32_BIT_SERVER = 0x40000,
        CLSCTX_ACTIVATE_64_BIT_SERVER = 0x80000,
        CLSCTX_INPROC = CLSCTX_INPROC_SERVER | CLSCTX_INPROC_HANDLER,
        CLSCTX_SERVER = CLSCTX_INPROC_SERVER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER,
        /// <summary>
        /// CLSCTX_ALL is 0x1|0x4|0x10|0x2 = 0x17, the default when no context argument is given.
        /// </summary>
        CLSCTX_ALL = CLSCTX_SERVER | CLSCTX_INPROC_HANDLER
    }

    /// <summary>
    /// Read this:
    /// 
    /// https://stackoverflow.com/questions/33314393/creating-com-object-fails-with-regdb-e-classnotreg-using-clsid-and-context-cls/50764436#50764436
    /// </summary>
    internal class Program
    {
        // https://docs.microsoft.com/en-us/windows/desktop/api/combaseapi/nf-combaseapi-cocreateinstance
        [DllImport("ole32.dll", ExactSpelling = true)]
        public static extern int CoCreateInstance(
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
            [MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter,
            CLSCTX dwClsContext,
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [Out, MarshalAs(UnmanagedType.SysInt)] out IntPtr rReturnedComObject);

        /// <summary>
        /// args[0] is the CLSID and args[1] the optional context; any further arguments are
        /// ignored.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("BriviNex COM Create Test");
                Console.WriteLine("Usage: ComCreateTest32|ComCreateTest64 <CLSID> [<CLSCTXs>]");
                Console.WriteLine();
                Console.WriteLine("Parameter values:");
                // Enum.GetNames lists every member, composites included.
                Console.WriteLine("  <CLSCTX>\t" + String.Join("|", Enum.GetNames(typeof(CLSCTX))));
                Console.WriteLine("  <CLSCTXs>\t<CLSCTX>[,<CLSCTX>]... | <uint32>");
                Console.WriteLine();
                Console.WriteLine("Usage example:");
                Console.WriteLine("  ComCreateTest32 {c8a12f17-1e03-401e-b53d-6c654dd576da}");
                Console.WriteLine();
                return;
            }

            // Read the arguments
            Guid clsid;
            // Guid.TryParse accepts the CLSID with or without braces, so the braced form in the
            // usage example parses.
            if (!Guid.TryParse(args[0], out clsid))
            {
                Console.WriteLine("Could not parse CLSID.");
                return;
            }

            CLSCTX clsctx = CLSCTX.CLSCTX_ALL;
            // Enum.TryParse accepts a member name, a comma-separated list of names whose values
            // are ORed, or a plain number, so "CLSCTX_INPROC_SERVER,CLSCTX_LOCAL_SERVER" gives
            // 0x5. Names must match case exactly.
            if (args.Length >= 2 && !Enum.TryParse(args[1], out clsctx))
            {
                Console.WriteLine("Could not parse CLSCTX.");
                return;
            }

            Console.WriteLine($"CLSID: {clsid}");
            // Because the enum has no Flags attribute, a combination with no named member, such as
            // 5, prints as the number rather than as names.
            Console.WriteLine($"CLXCTX: {clsctx}");
            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so this prints 32 or 64.
            Console.WriteLine($"Bitness: {IntPtr.Size * 8}");

            // This interface ID is passed as riid; creation fails if the class cannot supply that
            // interface.
            var riid = Guid.Parse("{00000000-0000-0000-C000-000000000046}");
            try
            {
                IntPtr result;
                // Marshal.ThrowExceptionForHR throws a failing HRESULT as an exception: a COMException, or
                // for a mapped HRESULT such as E_INVALIDARG its own type, such as ArgumentException. Each is
                // reported below. The pointer is not used; the call only tests creation.
                Marshal.ThrowExceptionForHR(CoCreateInstance(clsid, null, clsctx, riid, out result));
            }
            catch (Exception exception)
            {
                Console.WriteLine("*** Error: " + exception.Message);
                return;
            }
            Console.WriteLine("Success");
        }
    }
}
