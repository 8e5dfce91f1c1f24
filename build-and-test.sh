#!/bin/sh
# Builds CardSetup, its stand-ins and its tests, then runs the tests under Mono on a virtual screen.
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null \
    || ! pkg-config --exists mono-2 2>/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel xvfb xauth pkg-config
fi
dotnet build tests/CardSetup.Tests
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/CardSetup.Tests/bin/Debug/net48/CardSetup.Tests.dll -noshadow
