#!/usr/bin/env bash
# Builds the installer and starts it, passing the arguments on (./start.sh --smoke).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build CompatInstaller.csproj -nologo -v q
exec mono bin/Debug/net48/CompatInstaller.exe "$@"
