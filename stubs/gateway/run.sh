#!/usr/bin/env bash
# Starts the stand-in for the ministry gateway (gateway.py) with the test PKI of the
# test smart card. Usage: stubs/gateway/run.sh [STATE_DIR [PORT]] [gateway.py options, e.g. --data DIR]
# STATE_DIR defaults to $PCT_STATO or stubs/token/state (made by stubs/token/setup.sh, which is run
# here if its certificates are missing); PORT to $PCT_GATEWAY_PORT or 8443.
set -euo pipefail
QUI="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
STATO="${PCT_STATO:-$QUI/../token/state}"
PORTA="${PCT_GATEWAY_PORT:-8443}"
if [ $# -gt 0 ] && [ "${1#-}" = "$1" ]; then STATO="${1:-$STATO}"; shift; fi
if [ $# -gt 0 ] && [ "${1#-}" = "$1" ]; then PORTA="${1:-$PORTA}"; shift; fi
[ -f "$STATO/server.pem" ] || "$QUI/../token/setup.sh" "$STATO" >/dev/null
exec python3 "$QUI/gateway.py" --stato "$STATO" --port "$PORTA" "$@"
