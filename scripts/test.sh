#!/bin/bash
# Builds the program, its tests and the IIS stand-in host, and runs the tests under Mono against the project's MariaDB
# (start it first: scripts/db.sh start). Ends with the line "N passed, N failed".
set -uo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
dotnet build tests/ValtaRia.Tests/ValtaRia.Tests.csproj -nologo -v q || exit 1
# The start test serves the web root with the IIS stand-in, whose assembly goes into its bin/.
dotnet build stubs/Host/Host.csproj -nologo -v q -o src/ValtaRia/bin || exit 1
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
export MONO_IOMAP=all
mono "$runner" tests/ValtaRia.Tests/bin/ValtaRia.Tests.dll -noshadow -xml "$root/tests/ValtaRia.Tests/bin/results.xml" | tee /tmp/xunit.out
rc=${PIPESTATUS[0]}
python3 - "$root/tests/ValtaRia.Tests/bin/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    a = ET.parse(sys.argv[1]).getroot().findall('assembly')
except Exception:
    a = []
p = sum(int(x.get('passed', 0)) for x in a); f = sum(int(x.get('failed', 0)) + int(x.get('errors', 0)) for x in a)
print(f"{p} passed, {f} failed")
PY
exit $rc
