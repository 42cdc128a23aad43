#!/usr/bin/env python3
"""STAND-IN del server licenze e aggiornamenti del Desk, solo per prove locali (Python 3, stdlib).

Non e' il servizio vero e non concede nulla: risponde a ogni richiesta di identita', accesso,
registrazione, fatturazione e acquisto, e all'elenco dei piani, con un OperationResult di
rifiuto (Consentito = false) e un messaggio. I campi richiesti e i messaggi di ogni chiamata
vengono da dati/richieste.json; le versioni pubblicate da dati/versioni.json (vuoto: "nessuna
versione piu' nuova", 204) con gli installatori in dati/installer/.

Uso:  python3 stubs/licence/server.py [--porta 8765] [--dati CARTELLA]
(--dati: un'altra cartella con richieste.json, versioni.json e installer/, al posto di dati/)
poi   PCT_LICENZE_URL=http://127.0.0.1:8765/  per il programma e per le prove.

Chiamate (quelle di App.CalendarSync.LicenseManager):
  POST /identita, /accesso, /registrazione, /fatturazione, /acquisto   corpo JSON -> rifiuto
  GET  /catalogo                                                       -> rifiuto
  GET  /versione?corrente=X   -> 200 con la voce piu' nuova di X, 204 se non ce n'e'
  GET  /installer?versione=X  -> il file della voce X, 404 se manca
"""
import argparse
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

DATI = os.path.join(os.path.dirname(os.path.abspath(__file__)), "dati")


def leggi(nome):
    with open(os.path.join(DATI, nome), encoding="utf-8") as f:
        return json.load(f)


def rifiuto(stato, messaggio):
    return {"Consentito": False, "Stato": stato, "Messaggio": messaggio, "Dettagli": {}}


def versione(testo):
    """'1.2.10' -> (1, 2, 10); le parti non numeriche contano 0."""
    return tuple(int(p) if p.isdigit() else 0 for p in str(testo).split("."))


def voce_piu_nuova(corrente):
    dati = leggi("versioni.json")
    chiave = dati["chiave_versione"]
    nuove = [v for v in dati["versioni"] if versione(v.get(chiave, "")) > versione(corrente)]
    return max(nuove, key=lambda v: versione(v[chiave])) if nuove else None


class Gestore(BaseHTTPRequestHandler):
    def rispondi(self, codice, corpo=None, tipo="application/json; charset=utf-8"):
        dati = b"" if corpo is None else corpo if isinstance(corpo, bytes) else json.dumps(corpo, ensure_ascii=False).encode("utf-8")
        self.send_response(codice)
        if corpo is not None:
            self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(dati)))
        self.end_headers()
        self.wfile.write(dati)

    def chiamata(self, nome, corpo):
        """Controlla i campi richiesti della chiamata e rifiuta con il messaggio di richieste.json."""
        regole = leggi("richieste.json").get(nome)
        if regole is None:
            return self.rispondi(404, rifiuto("sconosciuta", "Chiamata sconosciuta: " + nome))
        if not isinstance(corpo, dict):
            return self.rispondi(400, rifiuto("non valida", "Il corpo della richiesta non e' un oggetto JSON."))
        mancanti = [c for c in regole.get("campi", []) if corpo.get(c) in (None, "", False)]
        if mancanti:
            return self.rispondi(200, rifiuto("incompleta", "Campi mancanti: " + ", ".join(mancanti) + "."))
        valori = {k: v for k, v in corpo.items() if isinstance(v, str)}
        self.rispondi(200, rifiuto("rifiutata", regole["messaggio"].format_map(_Vuoto(valori))))

    def do_GET(self):
        url = urlparse(self.path)
        nome = url.path.strip("/")
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if nome == "versione":
            voce = voce_piu_nuova(query.get("corrente", ""))
            return self.rispondi(204) if voce is None else self.rispondi(200, voce)
        if nome == "installer":
            chiave = leggi("versioni.json")["chiave_versione"]
            voce = next((v for v in leggi("versioni.json")["versioni"] if str(v.get(chiave)) == query.get("versione")), None)
            file = voce and voce.get("file") and os.path.join(DATI, "installer", os.path.basename(voce["file"]))
            if not file or not os.path.isfile(file):
                return self.rispondi(404, rifiuto("assente", "Nessun installatore per questa versione."))
            with open(file, "rb") as f:
                return self.rispondi(200, f.read(), "application/octet-stream")
        self.chiamata(nome, {})

    def do_POST(self):
        lunghezza = int(self.headers.get("Content-Length") or 0)
        try:
            corpo = json.loads(self.rfile.read(lunghezza) or b"null")
        except ValueError:
            corpo = None
        self.chiamata(urlparse(self.path).path.strip("/"), corpo)

    def log_message(self, formato, *argomenti):
        sys.stderr.write("licence-stub: " + (formato % argomenti) + "\n")


class _Vuoto(dict):
    def __missing__(self, chiave):
        return ""


def main():
    global DATI
    parser = argparse.ArgumentParser(description="Stand-in che rifiuta ogni licenza.")
    parser.add_argument("--porta", type=int, default=int(os.environ.get("PCT_LICENZE_PORTA", "8765")))
    parser.add_argument("--dati", default=DATI)
    argomenti = parser.parse_args()
    DATI = argomenti.dati
    server = ThreadingHTTPServer(("127.0.0.1", argomenti.porta), Gestore)
    print("licence-stub in ascolto: PCT_LICENZE_URL=http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
