#!/usr/bin/env bash
# Builds the program and the tests, and runs the tests under Mono in Xvfb (the forms need a display).
set -euo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build -c Release CyreDex.csproj -v q
dotnet build -c Release tests/Tests.csproj -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=$(mktemp)
status=0
xvfb-run -a mono "$runner" tests/bin/Release/net48/Tests.dll 2>&1 | grep -v "^Serving HTTP" | tee "$out" || status=$?
# The plain closing line: N passed, N failed.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$out" |
  while read -r t e f s; do echo "tests: $((t - e - f - s)) passed, $((e + f)) failed, $s skipped"; done
rm -f "$out"
exit $status
