#!/usr/bin/env bash
# Builds the module, its stubs and tests, and runs the tests under Mono (xvfb for Windows Forms).
set -u
cd "$(dirname "$0")"
dotnet build tests/DentalNesting.Tests.csproj -c Release -nologo -v q || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
rm -f results.xml
MONO_IOMAP=all xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Release/net48/DentalNesting.Tests.dll -noappdomain -xml results.xml
rc=$?
if [ -f results.xml ]; then
    python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("results.xml").getroot().find("assembly")
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed")
PY
else
    echo "0 passed, 0 failed (no results: the test run did not start)"
    rc=1
fi
exit $rc
