#!/usr/bin/env bash
# Starts the backend stand-in on 127.0.0.1:8787 (where src/StreamingAssets/CloudStreamingSettings.json points) and then
# the player, which reads the typed commands; arguments go to the player (e.g. --clip-editor). The backend stops with it.
set -euo pipefail
cd "$(dirname "$0")"
out="${RM_BUILD_DIR:-/tmp/rm-app-build}"
dotnet build stubs/backend/Backend.csproj --artifacts-path "$out" -nologo -v q >/dev/null
dotnet build player/Player.csproj --artifacts-path "$out" -nologo -v q >/dev/null
dotnet "$out/bin/Backend/debug/Backend.dll" 8787 >/dev/null &
backend=$!
trap 'kill "$backend" 2>/dev/null' EXIT
for _ in $(seq 150); do (exec 3<>/dev/tcp/127.0.0.1/8787) 2>/dev/null && break; sleep 0.2; done
dotnet "$out/bin/Player/debug/Player.dll" "$@"
