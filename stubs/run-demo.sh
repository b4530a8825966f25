#!/usr/bin/env bash
# Runs the program here with the stand-ins (stubs/): builds it if needed, lays sing-box.exe and
# wireguard.exe beside it, puts netsh/ipconfig/schtasks/route/sc.exe on the PATH, starts the portal
# stand-in on a free loopback port, points the program's settings at it and runs it under Mono
# (inside Xvfb when there is no display). The portal stops when the program exits.
# Usage: stubs/run-demo.sh [program arguments, e.g. --minimized]
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
BIN="${VPN_BUILD_DIR:+$VPN_BUILD_DIR/bin/VPNClient}"
BIN="${BIN:-$ROOT/src/bin}/Debug/net48"
EXE="$BIN/VPNClient.exe"

if [ ! -f "$EXE" ] || [ -n "$(find "$ROOT/src" \( -path "$ROOT/src/bin" -o -path "$ROOT/src/obj" \) -prune \
        -o \( -name '*.cs' -o -name '*.csproj' \) -newer "$EXE" -print -quit)" ]; then
    dotnet build "$ROOT/src/VPNClient.csproj" -nologo -v quiet
fi

mkdir -p "$BIN/singbox" "$BIN/wireguard"
cp -L "$ROOT/stubs/singbox/sing-box.exe" "$BIN/singbox/sing-box.exe"
cp -L "$ROOT/stubs/wireguard/wireguard.exe" "$BIN/wireguard/wireguard.exe"

PORT="$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')"
python3 "$ROOT/stubs/portal.py" --port "$PORT" --data "${PORTAL_DATA:-$ROOT/stubs/portal-data.json}" &
PORTAL_PID=$!
trap 'kill "$PORTAL_PID" 2>/dev/null || true' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; do sleep 0.1; done

export PATH="$ROOT/stubs/path:$PATH"
export VPNCLIENT_API_BASE="http://127.0.0.1:$PORT"
export VPNCLIENT_PUBLIC_IP_URL="http://127.0.0.1:$PORT/ip"
export VPNCLIENT_PROBE_TARGET="127.0.0.1:$PORT"
export VPNCLIENT_UPDATE_MANIFEST="http://127.0.0.1:$PORT/updates/vpnclient.xml"

if [ -n "${DISPLAY:-}" ]; then
    mono "$EXE" "$@"
else
    xvfb-run -a mono "$EXE" "$@"
fi
