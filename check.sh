#!/usr/bin/env bash
# Installs what is missing, builds both programs, the stand-ins and the tests, and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dpkg -s mono-devel libmono-i18n4.0-all >/dev/null 2>&1 ||
    { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel libmono-i18n4.0-all; }
dotnet build tests/Tests.csproj -c Release
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/Tests.dll
