#!/usr/bin/env bash
# Builds the installer and its tests, sets up the stand-ins (stubs/setup.sh) in their own state
# folder, $STUB_STATE or .stub-state/tests, and runs the tests under a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests -nologo -v q
STUB_STATE=${STUB_STATE:-.stub-state/tests}
source stubs/setup.sh
xvfb-run -a -s "-screen 0 1024x768x24" dotnet test tests --no-build
