#!/usr/bin/env bash
# Builds both programs, their stand-ins and the tests, runs every test under a virtual desktop
# and prints "N passed, N failed"; fails when a test fails or none ran.
set -uo pipefail
cd "$(dirname "$0")"
[ -d node_modules/@phosphor-icons/web ] || npm ci --no-audit --no-fund || exit 1
dotnet build tests/torvavo.Tests.csproj -c Release -nologo -v q -clp:ErrorsOnly || exit 1
# The programs keep their data under LocalApplicationData: a fresh folder keeps the user's own
# untouched. Fonts in the working directory count as installed (stubs/fontconfig, see README).
export XDG_DATA_HOME="$(mktemp -d)" MONO_IOMAP=all FONTCONFIG_FILE="$PWD/stubs/fontconfig/fonts.conf"
rm -rf TestResults && mkdir -p TestResults
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe"
(cd tests/bin/Release/net48 && timeout -k 10 900 xvfb-run -a -s "-screen 0 1400x900x24" \
    mono "$runner" torvavo.Tests.dll -noshadow -parallel none -xml ../../../../TestResults/tests.xml "$@")
sum=$(grep -o '<assembly [^>]*>' TestResults/tests.xml 2>/dev/null | head -1)
passed=$(sed -n 's/.* passed="\([0-9]*\)".*/\1/p' <<<"$sum"); failed=$(sed -n 's/.* failed="\([0-9]*\)".*/\1/p' <<<"$sum")
echo "${passed:-0} passed, ${failed:-0} failed"
[ "${passed:-0}" -gt 0 ] && [ "${failed:-1}" -eq 0 ]
