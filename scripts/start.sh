#!/bin/bash
# Builds the program and the IIS stand-in host (stubs/Host), then serves the web root src/ValtaRia
# on http://127.0.0.1:${PORT:-8080}/ under Mono. Start the database first: scripts/db.sh start.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src/ValtaRia/ValtaRia.csproj" -nologo -v q
dotnet build "$root/stubs/Host/Host.csproj" -nologo -v q -o "$root/src/ValtaRia/bin"
cd "$root/src/ValtaRia"
export MONO_IOMAP=all
exec mono bin/Host.exe "${PORT:-8080}" .
