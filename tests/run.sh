#!/usr/bin/env bash
# Builds both programs and runs them under Mono as a user does, checking what they print.
set -u
cd "$(dirname "$0")/.."
for platform in x86 x64; do
  dotnet build -nologo -v q -p:Platform=$platform >/dev/null || { echo "build for $platform failed"; exit 1; }
done
export OLE32_REGISTRY=stubs/registry.txt
inproc={c8a12f17-1e03-401e-b53d-6c654dd576da}
local={5f2b8e3a-9c41-4d7e-a6b0-3e1f72c4d915}
x86=bin/x86/Debug/net48/ComCreateTest32.exe x64=bin/x64/Debug/net48/ComCreateTest64.exe
failure=';\*\*\* Error:[^;]*$'
passed=0 failed=0

# check NAME PROGRAM PATTERN ARGS...: what PROGRAM prints for ARGS, its lines joined by ';', matches PATTERN.
check() {
  local name=$1 program=$2 pattern=$3 out
  shift 3
  out=$(mono "$program" "$@" 2>&1 | paste -sd ';')
  if grep -Eq -- "$pattern" <<<"$out"; then
    passed=$((passed + 1))
  else
    failed=$((failed + 1))
    echo "FAIL: $name: $out"
  fi
}

check "usage" $x64 '<CLSCTX>.*CLSCTX_INPROC_SERVER\|.*\|CLSCTX_ALL\|'
check "malformed CLSID" $x64 '^Could not parse CLSID\.$' not-a-clsid
check "malformed CLSCTX" $x64 '^Could not parse CLSCTX\.$' $inproc CLSCTX_NONE
check "default context" $x64 'CLXCTX: CLSCTX_ALL;.*;Success$' $inproc
check "names joined by a comma" $x64 'CLXCTX: 5;.*;Success$' $local CLSCTX_INPROC_SERVER,CLSCTX_LOCAL_SERVER
check "plain number" $x64 'CLXCTX: 5;.*;Success$' $local 5
check "local server found as local server" $x64 ';Success$' $local CLSCTX_LOCAL_SERVER
check "local server not found in process" $x64 "$failure" $local CLSCTX_INPROC_SERVER
check "unregistered CLSID" $x64 "$failure" {00000000-0000-0000-0000-000000000001}
check "32-bit program" $x86 ';Success$' $inproc

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
