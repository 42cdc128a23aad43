#!/usr/bin/env python3
"""Stand-in for the public IPA open-data API (indice delle pubbliche amministrazioni), test server, not the real one.

Plain HTTP on 127.0.0.1. It answers the CKAN query the program's PubbliciElenchi.CercaIpaAsync sends
(point the program at it with PCT_IPA_URL=http://127.0.0.1:PORT/api/3/action/datastore_search; any path
ending in /api/3/action/datastore_search is answered, e.g. the real one's /ipa-dati/api/3/action/...):

  GET .../api/3/action/datastore_search?resource_id=R&limit=N&q=TEXT
      free-text search: the records in which every word of TEXT appears in some field (ignoring case)
  GET .../api/3/action/datastore_search?resource_id=R&limit=N&filters={"Field":"value"}
      exact match on each field given

The records come from its own data file (--data FILE, default domicili.json beside this script: a list of
objects with Codice_fiscale_ente, Denominazione_ente, Descrizione_aoo, Domicilio_digitale,
Tipo_domicilio_digitale), read again on every request. The reply has the CKAN shape
{"help": ..., "success": true, "result": {"resource_id", "limit", "total", "records": [...]}};
an unknown path gives 404, a bad filters value 409 with success false, as CKAN does.

Usage: server.py [--port 8089] [--host 127.0.0.1] [--data FILE]   (env: PCT_IPA_PORT, PCT_IPA_DATA)
"""
import argparse
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PERCORSO = "/api/3/action/datastore_search"
QUI = os.path.dirname(os.path.abspath(__file__))


def cerca(records, q, filtri):
    """The records matching every filter and every word of q."""
    parole = [p.lower() for p in q.split()] if q else []
    esito = []
    for r in records:
        if any(str(r.get(k, "")) != str(v) for k, v in filtri.items()):
            continue
        testo = " ".join(str(v) for v in r.values()).lower()
        if all(p in testo for p in parole):
            esito.append(r)
    return esito


class Gestore(BaseHTTPRequestHandler):
    dati = os.path.join(QUI, "domicili.json")

    def rispondi(self, codice, corpo):
        b = json.dumps(corpo, ensure_ascii=False).encode("utf-8")
        self.send_response(codice)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def do_GET(self):
        u = urlsplit(self.path)
        if not u.path.rstrip("/").endswith(PERCORSO):
            self.rispondi(404, {"success": False, "error": {"message": "Not found", "__type": "Not Found Error"}})
            return
        a = {k: v[0] for k, v in parse_qs(u.query).items()}
        try:
            filtri = json.loads(a["filters"]) if "filters" in a else {}
            if not isinstance(filtri, dict):
                raise ValueError("filters")
            limite = int(a.get("limit", "100"))
        except ValueError:
            self.rispondi(409, {"success": False, "error": {"__type": "Validation Error", "filters": ["Cannot parse JSON"]}})
            return
        with open(self.dati, encoding="utf-8") as f:
            records = json.load(f)
        trovati = cerca(records, a.get("q", ""), filtri)
        self.rispondi(200, {
            "help": PERCORSO,
            "success": True,
            "result": {"resource_id": a.get("resource_id", ""), "limit": limite, "total": len(trovati),
                       "records": trovati[:limite]},
        })

    def log_message(self, fmt, *args):
        sys.stderr.write("ipa: " + fmt % args + "\n")


def main():
    p = argparse.ArgumentParser(description="IPA open-data stand-in")
    p.add_argument("--port", type=int, default=int(os.environ.get("PCT_IPA_PORT", "8089")))
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--data", default=os.environ.get("PCT_IPA_DATA", Gestore.dati))
    a = p.parse_args()
    Gestore.dati = a.data
    server = ThreadingHTTPServer((a.host, a.port), Gestore)
    print(f"ipa stand-in on http://{a.host}:{server.server_port}{PERCORSO}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
