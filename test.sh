#!/usr/bin/env bash
# Builds everything and runs the tests; exits non-zero on any failure.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Launcher.slnx -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
status=0
xvfb-run -a mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -xml tests/bin/results.xml || status=$?
# The closing line in the plain form: N passed, N failed.
total=$(grep -o 'total="[0-9]*"' tests/bin/results.xml | head -1 | tr -dc 0-9)
failed=$(grep -o 'failed="[0-9]*"' tests/bin/results.xml | head -1 | tr -dc 0-9)
skipped=$(grep -o 'skipped="[0-9]*"' tests/bin/results.xml | head -1 | tr -dc 0-9)
echo "$((total - failed - skipped)) passed, $failed failed"
exit $status
