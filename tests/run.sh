#!/usr/bin/env bash
# Builds outside the network lab, then runs the tests inside it (tests/lab.sh) under Xvfb.
# Run as root: the lab needs network namespaces.
set -euo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build tests/Program.Tests
bash tests/lab.sh up
trap 'bash tests/lab.sh down' EXIT
xvfb-run -a -s "-screen 0 1280x800x24" bash tests/lab.sh run dotnet test tests/Program.Tests --no-build
