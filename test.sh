#!/usr/bin/env bash
# Builds every part, (re)starts the web site with the new build (./start-services.sh web, as root)
# and runs the xunit tests under Mono. The last line counts the tests: "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
dotnet build Caldavel.slnx -nologo -v:q || exit 1
./start-services.sh web || exit 1
cd tests/bin/Debug
export MONO_IOMAP=all
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" Caldavel.Tests.dll -noshadow 2>&1 | tee /tmp/caldavel-tests.log
status=${PIPESTATUS[0]}
summary=$(grep -E "Total: [0-9]+" /tmp/caldavel-tests.log | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$((total - failed - errors - skipped)) passed, $((failed + errors)) failed"
exit $status
