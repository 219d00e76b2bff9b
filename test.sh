#!/usr/bin/env bash
# Builds the installer and its tests, and runs the tests under a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
xvfb-run -a -s "-screen 0 1024x768x24" dotnet test tests
