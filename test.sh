#!/bin/bash
# Builds the solution, starts the stand-in hosts (stubs/start-hosts.sh) and runs the xunit
# tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Security.slnx -nologo -v q
bash stubs/start-hosts.sh
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/Security.Tests/bin/Debug/net48/Security.Tests.dll -noshadow
