#!/usr/bin/env bash
# Builds the canlib32 stand-in (virtual CAN bus) as libcanlib32.so; Mono finds it for DllImport "canlib32.dll".
# Usage: build.sh [output file] (default: libcanlib32.so beside this script)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
gcc -shared -fPIC -O2 -Wall -o "${1:-$here/libcanlib32.so}" "$here/canlib.c" -lpthread
