#!/usr/bin/env bash
# Builds the program, the Windows stand-in and the tests, then runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/PvBorderless.Tests -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
log=$(mktemp)
export MONO_IOMAP=all
export PATH="$PWD/stubs/win32:$PATH"   # explorer.exe: the shell stand-in
status=0
xvfb-run -a -s "-screen 0 1920x1080x24" mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/PvBorderless.Tests/bin/Debug/net48/PvBorderless.Tests.dll -noshadow -parallel none | tee "$log" || status=$?
# The summary as one plain line: N passed, N failed.
awk '/Total: /{gsub(",", ""); for (i = 1; i <= NF; i++) { if ($i == "Total:") t = $(i+1); if ($i == "Failed:") f = $(i+1); if ($i == "Errors:") e = $(i+1) }
     print "tests: " (t - f - e) " passed, " (f + e) " failed"}' "$log"
exit $status
