#!/usr/bin/env bash
# Builds, starts the portal stand-in on 127.0.0.1:5080 with stubs/Portal/portal-data.json, then the
# agent from its output folder (under xvfb-run where there is no display). Binding the syslog
# port 514 needs root.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build AgentApp.slnx -c Release -nologo -v q
mono stubs/Portal/bin/Release/net48/Portal.exe 5080 stubs/Portal/portal-data.json portal-events.jsonl &
portal=$!
trap 'kill $portal' EXIT
cd src/bin/Release/net48
if [ -n "${DISPLAY:-}" ]; then mono AgentApp.exe; else xvfb-run -a -s "-screen 0 1600x1200x24" mono AgentApp.exe; fi
