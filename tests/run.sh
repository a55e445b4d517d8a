#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, runs the tests under Mono, and ends with a
# line "Tests: N passed, N failed, N skipped".
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
bash stubs/p2p-interface.sh
for lib in BriveriaLinkCloudApi iphlpapi; do
  gcc -shared -fPIC -O2 -Wall -o "stubs/native/lib$lib.so" "stubs/native/$lib.c"
done
(cd stubs/relay && npm ci --no-audit --no-fund --loglevel=error)
dotnet build tests/LinkCloudConnection.Tests -v q -nologo
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')
results=$(mktemp)
status=0
# One app domain: unloading a second one finalizes the program's live objects after the console's
# own stream, and a finalizer that logs then fails the run.
LD_LIBRARY_PATH="$root/stubs/native" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/LinkCloudConnection.Tests/bin/Debug/LinkCloudConnection.Tests.dll -noshadow -appdomains denied -xml "$results" \
  | grep -v '^<CloudConnection/' || status=$?
summary=$(grep -o '<assembly [^>]*>' "$results" | head -1)
count() { echo "$summary" | grep -o " $1=\"[0-9]*\"" | grep -o '[0-9]*'; }
echo "Tests: $(count passed) passed, $(count failed) failed, $(count skipped) skipped"
rm -f "$results"
exit $status
