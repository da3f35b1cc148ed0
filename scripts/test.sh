#!/usr/bin/env bash
# Installs Mono and Xvfb where they are missing, builds everything and runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
  sudo=""; [ "$(id -u)" -eq 0 ] || sudo=sudo
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq --no-install-recommends \
    mono-complete xvfb xauth fonts-dejavu-core >/dev/null
fi
dotnet build AgentApp.slnx -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
cd tests/bin/Release/net48
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" AgentApp.Tests.dll -parallel none | tee xunit.out
# The plain closing line: N passed, N failed.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' xunit.out |
  awk '{ print $1 - $2 - $3 - $4 " passed, " $2 + $3 " failed" }'
