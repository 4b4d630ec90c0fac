#!/usr/bin/env bash
# Starts LormeVia on Linux with the stand-ins for its Windows hosts: builds what is missing or stale, puts openvpn.exe
# where the installer would, starts the portal stand-in on loopback (SYVOTIA_API_URL), puts the native
# stand-ins on LD_LIBRARY_PATH and stubs/ (netsh.exe) on PATH, and runs the service with the arguments given.
# Usage: stubs/start.sh --console (Ctrl+C stops it), or stubs/start.sh (service run: type `stop`).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${SYVOTIA_PORTAL_PORT:-8787}
make -sC "$root/stubs/native"
dotnet build "$root/src/LormeVia.csproj" -v q --nologo >/dev/null
dotnet build "$root/stubs/Portal/Portal.csproj" -v q --nologo >/dev/null
mkdir -p /usr/share/SyvoTia/Engine/OpenVPN
cp "$root/stubs/openvpn.exe" /usr/share/SyvoTia/Engine/OpenVPN/openvpn.exe
dotnet "$root/stubs/Portal/bin/Debug/net10.0/Portal.dll" "$root/stubs/Portal/accounts.json" "$port" &
portal=$!
trap 'kill $portal 2>/dev/null || true' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
export SYVOTIA_API_URL="http://127.0.0.1:$port" PATH="$root/stubs:$PATH" LD_LIBRARY_PATH="$root/stubs/native/bin"
dotnet "$root/src/bin/Debug/net10.0/LormeVia.dll" "$@"
