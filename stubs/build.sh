#!/usr/bin/env bash
# Builds the stand-ins: libwininet.so (stubs/wininet), the sing-box core with wintun.dll into
# src/core/ (so the program's build lists and embeds their hashes), and the API server.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -o wininet/libwininet.so wininet/wininet.c
dotnet build sing-box -v q -nologo
dotnet build api-server -v q -nologo
