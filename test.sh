#!/bin/sh
# Builds everything, then runs the tests under Mono inside Xvfb.
set -e
cd "$(dirname "$0")"
dotnet build Vee2Net.slnx
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/Vee2Net.Tests.dll -noshadow
