#!/bin/bash
# Builds every part and runs the tests under Mono. Arguments go to xunit's console runner.
set -eo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build GamePlus.sln -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
# The tests keep their settings files out of the user's folders.
export XDG_DATA_HOME=$(mktemp -d)
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/Tests.dll -noappdomain "$@" | tee /tmp/gameplus-tests.log
# One plain closing line: passed, failed.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/gameplus-tests.log | tail -1 |
    awk '{ printf "tests: %d passed, %d failed, %d skipped\n", $1 - $2 - $3 - $4, $2 + $3, $4 }'
