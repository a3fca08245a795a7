#!/usr/bin/env bash
# Starts the manager: MariaDB with the schema (installed and started if missing), the build, then the
# program under Mono (under Xvfb where there is no display). It listens for clients on portTCP (8217).
set -euo pipefail
cd "$(dirname "$0")"
bash db/setup.sh
dotnet build AccessTrackControlManager.csproj -v q -nologo
cd bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then exec mono AccessTrackControlManager.exe; else exec xvfb-run -a mono AccessTrackControlManager.exe; fi
