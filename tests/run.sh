#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono, each run in folders of its own; prints
# "N passed, N failed" and fails when a test fails.
set -eo pipefail
cd "$(dirname "$0")/.."
dotnet build Evritra.slnx -nologo -v q
root=$(mktemp -d)
mkdir -p "$root/tmp"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$root/registry" TMPDIR="$root/tmp" \
  programdata="$root/ProgramData" PROGRAMDATA="$root/ProgramData" \
  XDG_CONFIG_HOME="$root/AppData/Roaming" XDG_DATA_HOME="$root/AppData/Local"
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
export HOME="$root/home" # Mono keeps HKCU under the home folder
status=0
mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/Tests.dll \
  -noappdomain | tee "$root/out" || status=$?
grep -E '^\s*Tests  Total' "$root/out" |
  sed -E 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+).*/\1 \2 \3/' |
  { read -r total errors failed; echo "$((total - errors - failed)) passed, $((errors + failed)) failed"; }
exit $status
