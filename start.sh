#!/usr/bin/env bash
# Builds the installer and starts it with its stand-ins (stubs/setup.sh): the registered stand-in
# Photoshop 24.1 in "$STUB_STATE/Photoshop 2023", and the stand-in update server serving the
# release $PLUGIN_VERSION (default 3.268.34), reached through https_proxy. Arguments are passed on
# (./start.sh --smoke). The server stops when the installer ends.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build CompatInstaller.csproj -nologo -v q
source stubs/setup.sh
rm -f "$STUB_STATE/server.port"
mono "$STUB_STATE/server/UpdateServer.exe" serve "${PLUGIN_VERSION:-3.268.34}" > "$STUB_STATE/server.port" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
until [ -s "$STUB_STATE/server.port" ]; do kill -0 $server; sleep 0.2; done
export https_proxy=http://127.0.0.1:$(cat "$STUB_STATE/server.port")
mono bin/Debug/net48/CompatInstaller.exe "$@"
