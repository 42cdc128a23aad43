#!/usr/bin/env bash
# Starts the desktop program with the stand-ins of stubs/ (each says at its top what it is):
#   token/      the test smart card: a softhsm2 token (stubs/token/setup.sh)
#   gateway/    the ministry gateway stand-in (HTTPS with client certificate, port $PCT_GATEWAY_PORT or 8443)
#   licence/    the licence server stand-in, which always refuses (port 8765)
#   google/     the Google sign-in and Calendar stand-in (port 8766; its client_secret.json is in stubs/state/)
#   ipa/        the IPA registry stand-in (port 8767)
#   thunderbird/ the mail program stand-in (logs its -compose calls to stubs/thunderbird/state/compose.log)
#   shell/      the desktop's file opener stand-in, used only where xdg-open is not installed
# The archive folder is stubs/state/archivio, or the first argument; its settings point the ministry
# addresses at the gateway stand-in. Further arguments go to the program (e.g. its deposit-mode flag).
set -euo pipefail
QUI="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
RADICE="$(dirname "$QUI")"
STATO="$QUI/state"; mkdir -p "$STATO"
ARCHIVIO="$(mkdir -p "${1:-$STATO/archivio}" && cd "${1:-$STATO/archivio}" && pwd)"
[ $# -gt 0 ] && shift

dotnet build "$RADICE/PctDesktop/PctDesktop.csproj" -nologo -v q
bash "$QUI/token/setup.sh" >/dev/null
. "$QUI/token/state/env.sh"

python3 "$QUI/gateway/gateway.py" --stato "$PCT_STATO" --port "$PCT_GATEWAY_PORT" 2>"$STATO/gateway.log" &
python3 "$QUI/licence/server.py" --porta 8765 2>"$STATO/licence.log" &
python3 "$QUI/google/server.py" --port 8766 --data "$STATO/google.json" 2>"$STATO/google.log" &
python3 "$QUI/ipa/server.py" --port 8767 2>"$STATO/ipa.log" &
trap 'kill $(jobs -p) 2>/dev/null || true' EXIT
export PCT_LICENZE_URL="http://127.0.0.1:8765/"
export PCT_GOOGLE_API="http://127.0.0.1:8766/calendar/v3"
export PCT_IPA_URL="http://127.0.0.1:8767/api/3/action/datastore_search"
export PCT_THUNDERBIRD="$QUI/thunderbird/thunderbird"
# Without a desktop's file opener, folders and files "open" into stubs/shell/state/open.log.
command -v xdg-open >/dev/null || export PATH="$QUI/shell:$PATH"

python3 - "$ARCHIVIO/impostazioni-pct.json" "$PCT_GATEWAY_PORT" <<'PY'
import json, os, sys
file, porta = sys.argv[1], sys.argv[2]
impostazioni = json.load(open(file, encoding="utf-8-sig")) if os.path.exists(file) else {}
impostazioni.update({
    "ModelloUrl": f"https://localhost:{porta}/pda/pycons/{{GL}}/{{SERVIZIO}}",
    "ModelloUrlServizi": f"https://localhost:{porta}/servizi/{{SERVIZIO}}",
    "UrlCertificatoUfficio": f"https://localhost:{porta}/PST/do/ufficiepda/uffici/ricerca/download.action?codiceUfficio=",
})
json.dump(impostazioni, open(file, "w", encoding="utf-8"), indent=2)
PY

export MONO_IOMAP=all
# The program's start-page flag (Texts.bY) takes the archive folder.
programma=(mono "$RADICE/PctDesktop/bin/Debug/net48/PctDesktop.exe" bY "$ARCHIVIO" "$@")
if [ -n "${DISPLAY:-}" ]; then "${programma[@]}"; else xvfb-run -a -s "-screen 0 1600x1000x24" "${programma[@]}"; fi
