#!/usr/bin/env bash
# The project's test command: installs Wine when missing, publishes the wrapper for Windows, runs the
# tests with the licensing stand-in stopped, then starts it and runs the tests that need it.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v wine >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq wine64 >/dev/null
fi
export WINEDEBUG=-all WINEPREFIX="${WINEPREFIX:-$HOME/.wine}"
export WRAPPER_EXE="$PWD/artifacts/wrapper/Wrapper.exe"
dotnet publish src/Wrapper.csproj -c Release -o artifacts/wrapper -nologo -v q
dotnet build tests -nologo -v q

trap 'bash stubs/LicenseServer/start.sh stop' EXIT
bash stubs/LicenseServer/start.sh stop
dotnet test tests --no-build --filter "Category!=LicenseServer"
bash stubs/LicenseServer/start.sh
dotnet test tests --no-build --filter "Category=LicenseServer"
