#!/bin/bash
# Builds the solution and runs the xunit tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Security.slnx -nologo -v q
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/Security.Tests/bin/Debug/net48/Security.Tests.dll -noshadow
