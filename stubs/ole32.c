/* Stand-in for Windows' ole32.dll, with the one function that the program calls: CoCreateInstance.
   In place of the Windows registry it reads a registration list, the text file named by the
   environment variable OLE32_REGISTRY, one key a line as it stands under HKEY_CLASSES_ROOT, e.g.
   CLSID\{c8a12f17-1e03-401e-b53d-6c654dd576da}\InprocServer32 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

#define S_OK 0
#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)

/* The created object: a placeholder that nothing calls. */
static void *placeholder;

/* The server key that each context bit finds, and whether it is seen in either registry view. */
static const struct { uint32_t context; const char *server; int either_view; } servers[] = {
    { 0x1, "InprocServer32", 0 },  /* CLSCTX_INPROC_SERVER */
    { 0x2, "InprocHandler32", 0 }, /* CLSCTX_INPROC_HANDLER */
    { 0x4, "LocalServer32", 1 },   /* CLSCTX_LOCAL_SERVER */
};

static int registered(FILE *list, const char *clsid, uint32_t context)
{
    static const char wow[] = "WOW6432Node\\";
    char line[256], key[128];
    while (fgets(line, sizeof line, list)) {
        line[strcspn(line, "\r\n")] = 0;
        int wow_view = strncasecmp(line, wow, strlen(wow)) == 0;
        const char *name = wow_view ? line + strlen(wow) : line;
        /* A 32-bit process sees in-process registrations under WOW6432Node, a 64-bit one outside it. */
        int own_view = wow_view == (sizeof(void *) == 4);
        for (size_t i = 0; i < sizeof servers / sizeof *servers; i++) {
            snprintf(key, sizeof key, "CLSID\\%s\\%s", clsid, servers[i].server);
            if ((context & servers[i].context) && (own_view || servers[i].either_view) && !strcasecmp(name, key))
                return 1;
        }
    }
    return 0;
}

int32_t CoCreateInstance(const GUID *rclsid, void *pUnkOuter, uint32_t dwClsContext, const GUID *riid, void **ppv)
{
    char clsid[40];
    const GUID *g = rclsid;
    snprintf(clsid, sizeof clsid, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", g->data1, g->data2, g->data3,
             g->data4[0], g->data4[1], g->data4[2], g->data4[3], g->data4[4], g->data4[5], g->data4[6], g->data4[7]);
    const char *path = getenv("OLE32_REGISTRY");
    FILE *list = path ? fopen(path, "r") : NULL;
    int found = list && registered(list, clsid, dwClsContext);
    if (list)
        fclose(list);
    *ppv = found ? &placeholder : NULL;
    return found ? S_OK : REGDB_E_CLASSNOTREG;
}
