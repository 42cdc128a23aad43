#!/usr/bin/env python3
"""Stand-in for Google's OAuth token endpoint and Calendar API v3, for tests only.

This is NOT Google: it is a small local HTTP server (Python 3 stdlib, 127.0.0.1 only) that
serves what the desktop program's CredentialStore calls, and keeps every calendar, event,
client and token in one local JSON file (--data).

  POST /token                                       client_credentials | refresh_token grants;
                                                    client id/secret checked against the file
  GET  /calendar/v3/users/me/calendarList           calendars (paged: maxResults, pageToken)
  GET  /calendar/v3/calendars/{cal}/events          events (paged; showDeleted=true shows cancelled)
  POST /calendar/v3/calendars/{cal}/events          insert (409 if the id exists, even cancelled)
  GET|PUT|DELETE /calendar/v3/calendars/{cal}/events/{id}
                                                    get / replace / cancel one event
  {cal} may be "primary". Every API call needs "Authorization: Bearer <access token>".

On first start, if the data file does not exist, it is created with a new random client, two
calendars (the primary one and "Udienze"), and the client is written as a Google installed-app
credentials file (--client-file, default client_secret.json beside the data file) whose token_uri
points at this server. Edit the data file (with the server stopped) to add calendars or events.

Run:  python3 stubs/google/server.py --port 8765 --data /tmp/google/dati.json
Then: PCT_GOOGLE_API=http://127.0.0.1:8765/calendar/v3 for the program, and import the client file.
"""
import argparse
import json
import os
import re
import secrets
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

ID_EVENTO = re.compile(r"^[a-v0-9]{5,1024}$")
API = "/calendar/v3"


class Dati:
    """The JSON file: clients, tokens, calendars, events by calendar id, and an etag counter."""

    def __init__(self, percorso, porta, file_client):
        self.percorso = percorso
        self.lock = threading.Lock()
        if not os.path.exists(percorso):
            self.d = {
                "clients": [{"client_id": secrets.token_hex(8) + ".apps.local",
                             "client_secret": secrets.token_urlsafe(18)}],
                "tokens": {"access": {}, "refresh": {}},
                "calendars": [
                    {"id": "avvocato@example.test", "summary": "avvocato@example.test",
                     "primary": True, "accessRole": "owner"},
                    {"id": "udienze" + secrets.token_hex(4) + "@group.calendar.local",
                     "summary": "Udienze", "accessRole": "owner"},
                ],
                "events": {},
                "seq": 0,
            }
            self.salva()
            client = self.d["clients"][0]
            with open(file_client, "w", encoding="utf-8") as f:
                json.dump({"installed": {
                    "client_id": client["client_id"], "client_secret": client["client_secret"],
                    "token_uri": f"http://127.0.0.1:{porta}/token",
                    "redirect_uris": ["http://localhost"]}}, f, indent=2)
        else:
            with open(percorso, encoding="utf-8") as f:
                self.d = json.load(f)

    def salva(self):
        tmp = self.percorso + ".tmp"
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump(self.d, f, indent=2, ensure_ascii=False)
        os.replace(tmp, self.percorso)

    def calendario(self, cal):
        for c in self.d["calendars"]:
            if c["id"] == cal or (cal == "primary" and c.get("primary")):
                return c
        return None

    def etag(self):
        self.d["seq"] += 1
        return '"%d"' % self.d["seq"]


class Gestore(BaseHTTPRequestHandler):
    # Persistent connections, as the real service: every answer carries its Content-Length.
    protocol_version = "HTTP/1.1"
    dati: Dati = None

    def log_message(self, fmt, *args):
        if os.environ.get("GOOGLE_STUB_LOG"):
            super().log_message(fmt, *args)

    def rispondi(self, stato, corpo=None):
        testo = b"" if corpo is None else json.dumps(corpo, ensure_ascii=False).encode("utf-8")
        self.send_response(stato)
        if corpo is not None:
            self.send_header("Content-Type", "application/json; charset=UTF-8")
        self.send_header("Content-Length", str(len(testo)))
        self.end_headers()
        self.wfile.write(testo)

    def errore(self, stato, messaggio):
        self.rispondi(stato, {"error": {"code": stato, "message": messaggio}})

    def corpo(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n).decode("utf-8") if n else ""

    # --- token endpoint -------------------------------------------------------------------
    def token(self):
        campi = {k: v[0] for k, v in parse_qs(self.corpo()).items()}
        d = self.dati.d
        if not any(c["client_id"] == campi.get("client_id") and c["client_secret"] == campi.get("client_secret")
                   for c in d["clients"]):
            return self.rispondi(401, {"error": "invalid_client", "error_description": "Unauthorized client."})
        adesso = time.time()
        risposta = {"token_type": "Bearer", "expires_in": 3600}
        if campi.get("grant_type") == "client_credentials":
            refresh = secrets.token_urlsafe(24)
            d["tokens"]["refresh"][refresh] = {"client_id": campi["client_id"], "expires": adesso + 7 * 86400}
            risposta.update(refresh_token=refresh, refresh_token_expires_in=7 * 86400)
        elif campi.get("grant_type") == "refresh_token":
            r = d["tokens"]["refresh"].get(campi.get("refresh_token", ""))
            if not r or r["client_id"] != campi["client_id"] or r["expires"] < adesso:
                return self.rispondi(400, {"error": "invalid_grant", "error_description": "Token has been expired or revoked."})
        else:
            return self.rispondi(400, {"error": "unsupported_grant_type"})
        accesso = secrets.token_urlsafe(24)
        d["tokens"]["access"][accesso] = adesso + 3600
        risposta["access_token"] = accesso
        self.dati.salva()
        self.rispondi(200, risposta)

    # --- calendar API ----------------------------------------------------------------------
    def autorizzato(self):
        h = self.headers.get("Authorization", "")
        scade = self.dati.d["tokens"]["access"].get(h[7:]) if h.startswith("Bearer ") else None
        if scade is None or scade < time.time():
            self.errore(401, "Invalid Credentials")
            return False
        return True

    def pagina(self, voci, query, chiave):
        massimo = int(query.get("maxResults", ["250"])[0])
        inizio = int(query.get("pageToken", ["0"])[0])
        risposta = {"kind": chiave, "items": voci[inizio:inizio + massimo]}
        if inizio + massimo < len(voci):
            risposta["nextPageToken"] = str(inizio + massimo)
        self.rispondi(200, risposta)

    def api(self, metodo):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        parti = [unquote(p) for p in url.path[len(API):].strip("/").split("/")]
        with self.dati.lock:
            if url.path.rstrip("/") == "/token" and metodo == "POST":
                return self.token()
            if not url.path.startswith(API + "/"):
                return self.errore(404, "Not Found")
            if not self.autorizzato():
                return
            d = self.dati.d
            if parti == ["users", "me", "calendarList"] and metodo == "GET":
                return self.pagina(d["calendars"], query, "calendar#calendarList")
            if len(parti) < 3 or parti[0] != "calendars" or parti[2] != "events":
                return self.errore(404, "Not Found")
            cal = self.dati.calendario(parti[1])
            if cal is None:
                return self.errore(404, "Not Found")
            eventi = d["events"].setdefault(cal["id"], {})
            if len(parti) == 3 and metodo == "GET":
                mostra = query.get("showDeleted", ["false"])[0] == "true"
                voci = [e for e in eventi.values() if mostra or e.get("status") != "cancelled"]
                return self.pagina(voci, query, "calendar#events")
            if len(parti) == 3 and metodo == "POST":
                try:
                    ev = json.loads(self.corpo())
                except ValueError:
                    return self.errore(400, "Parse Error")
                ev.setdefault("id", secrets.token_hex(13))
                if not ID_EVENTO.match(ev["id"]):
                    return self.errore(400, "Invalid resource id value.")
                if ev["id"] in eventi:
                    return self.errore(409, "The requested identifier already exists.")
                if "start" not in ev or "end" not in ev:
                    return self.errore(400, "Missing end time.")
                ev.update(kind="calendar#event", etag=self.dati.etag(), status=ev.get("status", "confirmed"))
                eventi[ev["id"]] = ev
                self.dati.salva()
                return self.rispondi(200, ev)
            if len(parti) == 4:
                ev = eventi.get(parti[3])
                if ev is None:
                    return self.errore(404, "Not Found")
                if metodo == "GET":
                    return self.rispondi(200, ev)
                if metodo == "PUT":
                    try:
                        nuovo = json.loads(self.corpo())
                    except ValueError:
                        return self.errore(400, "Parse Error")
                    nuovo.update(id=ev["id"], kind="calendar#event", etag=self.dati.etag(),
                                 status=nuovo.get("status", "confirmed"))
                    eventi[ev["id"]] = nuovo
                    self.dati.salva()
                    return self.rispondi(200, nuovo)
                if metodo == "DELETE":
                    if ev.get("status") == "cancelled":
                        return self.errore(410, "Resource has been deleted")
                    ev.update(status="cancelled", etag=self.dati.etag())
                    self.dati.salva()
                    return self.rispondi(204)
            return self.errore(405, "Method Not Allowed")

    def do_GET(self):
        self.api("GET")

    def do_POST(self):
        self.api("POST")

    def do_PUT(self):
        self.api("PUT")

    def do_DELETE(self):
        self.api("DELETE")


def main():
    a = argparse.ArgumentParser(description="Local stand-in for Google OAuth + Calendar v3 (tests only).")
    a.add_argument("--port", type=int, default=int(os.environ.get("GOOGLE_STUB_PORT", "8765")))
    a.add_argument("--data", default=os.environ.get("GOOGLE_STUB_DATA", "google-stub.json"))
    a.add_argument("--client-file", default=None)
    o = a.parse_args()
    os.makedirs(os.path.dirname(os.path.abspath(o.data)), exist_ok=True)
    file_client = o.client_file or os.path.join(os.path.dirname(os.path.abspath(o.data)), "client_secret.json")
    Gestore.dati = Dati(o.data, o.port, file_client)
    server = ThreadingHTTPServer(("127.0.0.1", o.port), Gestore)
    print(f"google stand-in on http://127.0.0.1:{o.port} (API {API}), data {o.data}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
