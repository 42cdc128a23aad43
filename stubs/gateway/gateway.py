#!/usr/bin/env python3
"""Stand-in for the ministry gateway of the civil e-justice system (test server, not the real one).

One HTTPS port on 127.0.0.1, TLS 1.2 only, requiring a client certificate chained to the test CA
made by stubs/token/setup.sh (whose localhost certificate it serves). It answers, from its own data
files (--data DIR, default stubs/gateway/data: uffici.json, fascicoli.json, documenti.json,
reginde.json, descrittori.json, documenti/*), the SOAP requests the client builds:

  POST /pda/pycons/{GL}/{SERVIZIO}     PyCons: getServiceNames, getServiceDescriptor,
                                       getRowClassDescriptor, execute (case lists, agenda,
                                       deadlines, case profile and history, SIECIC lookup by number)
                                       and the Fascicolo Informatico operations (estraiMasterDetailAtto,
                                       estraiProfiloDocumento, estraiListaAttiFascicolo, calcolaHash,
                                       downloadDocumento: MIME attachment for SICID/SIGP, inline base64
                                       for SIECIC)
  POST /servizi/CatalogoServizi        offices catalogue (whole, districts, by district) and
                                       getCertificato (the office encryption certificate)
  POST [/servizi]/ServiziInterrogazioneRegindeExt/ServiziInterrogazioneSoggetto   REGINDE lookups
  GET  /PST/do/ufficiepda/uffici/ricerca/download.action?codiceUfficio=C   public office certificate

The data files are read again on every request, so a test can change them between two updates.
Requests are logged to stderr.

Usage: gateway.py [--port 8443] [--host 127.0.0.1] [--stato STATE_DIR] [--data DATA_DIR]
(env: PCT_GATEWAY_PORT, PCT_STATO, PCT_GATEWAY_DATA).
"""
import argparse
import base64
import hashlib
import json
import os
import re
import socket
import ssl
import sys
import time
import uuid
import xml.etree.ElementTree as ET
from datetime import date, datetime, timedelta
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape, quoteattr

NS_ENV = "http://schemas.xmlsoap.org/soap/envelope/"
NS_ENC = "http://schemas.xmlsoap.org/soap/encoding/"
NS_SICUREZZA = "http://www.netserv.it/anag/security"
NS_SERVIZI = "http://www.giustizia.it/serviziTelematici/serviziGenerici"
NS_REGINDE = "http://www.giustizia.it/serviziTelematici/reginde/interrogazioniExt"
NS_FI_SICID = "urn:BEAFascicoloInformatico-distr"
NS_FI_SIECIC = "http://elsagdatamat.com/bea/pct/siecic/ws/fascicolo"

# Namespace of the PyCons request -> (proxy service, registry; None = from the "registro" parameter).
NS_REGISTRO = {
    "urn:CONS-SICC-BE": ("JPW_SICID", "CC"),
    "urn:CONS-SIL-BE": ("JPW_SICID", "LAV"),
    "urn:CONS-SIVG-BE": ("JPW_SICID", "VG"),
    "urn:CONS-MIN-BE": ("JPW_SICID", "MIN"),
    "urn:CONS-SIECIC-BE": ("JPW_SIECIC", None),
    "urn:CONS-SIGP-BE": ("JPW_SIGP", "SIGP"),
    "urn:CONS-CASSCI": ("JPW_CASSCI", "CASSCI"),
    "urn:CONS-CASSPE": ("JPW_CASSPE", "CASSPE"),
}
REGISTRI_SIECIC = ("FALL", "ESM", "ESIM")

QUI = os.path.dirname(os.path.abspath(__file__))
ARG = None  # parsed arguments


def log(msg):
    sys.stderr.write("%s %s\n" % (time.strftime("%H:%M:%S"), msg))
    sys.stderr.flush()


class Fault(Exception):
    """A SOAP fault (HTTP 500 with the fault in the body)."""


def carica(nome):
    with open(os.path.join(ARG.data, nome), encoding="utf-8") as f:
        return json.load(f)


# ------------------------------------------------------------------ dates

RE_OGGI = re.compile(r"^oggi(?:([+-])(\d+))?(?:\s+(\d{1,2}):(\d{2}))?$")


def quando(s):
    """(datetime, with time) from 'dd/MM/yyyy[ HH:mm]' or 'oggi[+-N][ HH:mm]'; None if empty."""
    s = (s or "").strip()
    if not s:
        return None
    m = RE_OGGI.match(s)
    if m:
        giorno = date.today()
        if m.group(1):
            giorno += timedelta(days=int(m.group(2)) * (1 if m.group(1) == "+" else -1))
        ora = (int(m.group(3)), int(m.group(4))) if m.group(3) else (0, 0)
        return datetime(giorno.year, giorno.month, giorno.day, *ora), m.group(3) is not None
    for fmt, tempo in (("%d/%m/%Y %H:%M", True), ("%d/%m/%Y", False)):
        try:
            return datetime.strptime(s, fmt), tempo
        except ValueError:
            pass
    raise ValueError("data non valida nei dati: %r" % s)


def testo_data(s):
    q = quando(s)
    if q is None:
        return ""
    return q[0].strftime("%d/%m/%Y %H:%M" if q[1] else "%d/%m/%Y")


def iso_data(s):
    """ISO 8601 with the Italian offset of that day, as the document profiles carry it."""
    q = quando(s)
    if q is None:
        return ""
    d = q[0]
    try:
        from zoneinfo import ZoneInfo
        d = d.replace(tzinfo=ZoneInfo("Europe/Rome"))
        off = d.strftime("%z")
    except Exception:
        off = "+0100"
    return d.strftime("%Y-%m-%dT%H:%M:%S.000") + off[:3] + ":" + off[3:]


def giorno_parametro(nome, v):
    try:
        return datetime.strptime(v.strip(), "%d/%m/%Y").date()
    except ValueError:
        raise Fault("Can not set value type date for parameter %s: %r" % (nome, v))


# ------------------------------------------------------------------ XML out

def busta(corpo, extra_ns=""):
    return ('<?xml version="1.0" encoding="UTF-8"?>'
            '<soapenv:Envelope xmlns:soapenv="%s" xmlns:xsd="http://www.w3.org/2001/XMLSchema" '
            'xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"%s>'
            '<soapenv:Body>%s</soapenv:Body></soapenv:Envelope>' % (NS_ENV, extra_ns, corpo))


def busta_fault(messaggio, codice="soapenv:Server"):
    return busta("<soapenv:Fault><faultcode>%s</faultcode><faultstring>%s</faultstring>"
                 "<detail/></soapenv:Fault>" % (codice, escape(messaggio)))


def el(nome, valore, attr=""):
    return "<%s%s>%s</%s>" % (nome, attr, escape(str(valore)), nome)


def campi(d):
    """Elements in the order of the dict, nested dicts as nested elements, lists repeated."""
    out = []
    for k, v in d.items():
        if isinstance(v, dict):
            out.append("<%s>%s</%s>" % (k, campi(v), k))
        elif isinstance(v, list):
            out.extend("<%s>%s</%s>" % (k, campi(x) if isinstance(x, dict) else escape(str(x)), k) for x in v)
        else:
            out.append(el(k, "" if v is None else v))
    return "".join(out)


# ------------------------------------------------------------------ XML in

def locale(tag):
    return tag.rsplit("}", 1)[-1]


def namespace(tag):
    return tag[1:].split("}", 1)[0] if tag.startswith("{") else ""


def figlio_testo(e, nome, predefinito=None):
    for c in e:
        if locale(c.tag) == nome:
            return (c.text or "").strip()
    return predefinito


class Richiesta:
    """What the handler read from the envelope and the HTTP headers."""

    def __init__(self, testo, intestazioni, percorso):
        try:
            radice = ET.fromstring(testo)
        except ET.ParseError as e:
            raise Fault("Richiesta non XML: %s" % e, "soapenv:Client")
        if locale(radice.tag) != "Envelope":
            raise Fault("Richiesta senza Envelope SOAP", "soapenv:Client")
        self.dominio = None
        corpo = None
        for c in radice:
            if locale(c.tag) == "Header":
                for h in c:
                    if h.tag == "{%s}InvocationDomain" % NS_SICUREZZA:
                        self.dominio = h.attrib
            elif locale(c.tag) == "Body":
                corpo = c
        if corpo is None or len(corpo) == 0:
            raise Fault("Body SOAP vuoto", "soapenv:Client")
        self.op = corpo[0]
        self.nome = locale(self.op.tag)
        self.ns = namespace(self.op.tag)
        self.utente = (intestazioni.get("X-WASP-User") or "").strip().upper()
        self.percorso = percorso

    def ruolo(self):
        return (self.dominio or {}).get("role", "")

    def gruppo(self):
        return (self.dominio or {}).get("group", "")


# ------------------------------------------------------------------ data helpers

def uffici():
    return carica("uffici.json")


def ufficio_per_codice(codice):
    return next((u for u in uffici() if u["codiceUfficio"] == codice), None)


def servizi_ufficio(u):
    return [s["codice"] for s in u.get("servizi", [])]


def fascicoli():
    return carica("fascicoli.json")["fascicoli"]


def visibile(f, cf):
    return any((p.get("cfAvvocato") or "").upper() == cf for p in f.get("parti", []))


def lato(tipo):
    t = (tipo or "").strip().upper()
    if t.startswith("CREDITOR"):
        return "CRED"
    if t.startswith("DEBITOR"):
        return "DEB"
    if t in ("A", "AP", "ATT", "R", "RIC") or t.startswith(("ATTOR", "RICORR", "APPELLANT", "ISTANT")):
        return "A"
    if t in ("C", "CP", "CONV", "RES") or t.startswith(("CONVENUT", "RESIST", "APPELLAT")):
        return "C"
    return ""


def nome_parte(p):
    return ("%s %s" % (p.get("cognome", ""), p.get("nome", ""))).strip()


def parti_di(f, quale, tutte=False):
    nomi = [nome_parte(p) for p in f.get("parti", []) if lato(p.get("tipo")) == quale]
    return ", ".join(nomi) if tutte else (nomi[0] if nomi else "")


def valori_fascicolo(f):
    """Every property the row classes may ask for, computed from the case."""
    return {
        "NUMERO": str(f["numero"]), "ANNORUOLO": f["anno"], "ANNO": f["anno"], "REGISTRO": f["registro"],
        "SUBPROCEDIMENTO": str(f.get("sub", 0)), "DESCRRITO": f.get("rito", ""), "RITO": f.get("rito", ""),
        "IDFASCICOLO": f.get("idFascicolo", ""), "IDREPFASCICOLO": f.get("idRepFascicolo", ""),
        "IDDFA": f.get("iddfa", ""),
        "ATTOREPRINCIPALE": parti_di(f, "A"), "CONVENUTOPRINCIPALE": parti_di(f, "C"),
        "CREDITORI": parti_di(f, "CRED", True), "DEBITORI": parti_di(f, "DEB", True),
        "SEZIONE": f.get("sezione", ""), "DESCSEZIONE": f.get("sezione", ""), "GIUDICE": f.get("giudice", ""),
        "DATAISCRIZIONE": testo_data(f.get("dataIscrizione")), "DESCOGGETTO": f.get("oggetto", ""),
        "IDOGGETTO": f.get("idOggetto", ""), "DESCSTATO": f.get("stato", ""), "DESCRUOLO": f.get("ruolo", ""),
        "DESCMATERIA": f.get("materia", ""), "NUMEROUNITARIO": f.get("numeroUnitario", ""),
        "GRADO": f.get("grado", ""), "ATTOINTRODUTTIVO": f.get("attoIntroduttivo", ""),
        "COSTITUZIONE": f.get("costituzione", ""), "NUMEROSEZIONALE": f.get("numeroSezionale", ""),
        "ANNOSEZIONALE": f.get("annoSezionale", ""),
        "DATAPRIMACOMPARIZIONE": testo_data(f.get("dataPrimaComparizione")),
        "DATAULTIMAUDIENZA": testo_data(f.get("dataUltimaUdienza")),
        "DATAULTIMAMODIFICA": testo_data(f.get("dataUltimaModifica")),
    }


def valori_evento(e):
    return {"DATA": testo_data(e.get("data")), "DESC": e.get("desc", ""), "IDDOCUMENTO": e.get("idDocumento", ""),
            "TIPO": e.get("tipo", ""), "DATAREGISTRAZIONE": testo_data(e.get("dataRegistrazione"))}


def riga(classe, valori, classi, sotto=()):
    props = "".join('<property name=%s type="string">%s</property>' % (quoteattr(k), escape(valori.get(k, "")))
                    for k in classi[classe])
    sub = "".join('<subRows class=%s>%s</subRows>' % (quoteattr(c), "".join(r)) for c, r in sotto if r)
    return '<row class=%s>%s%s</row>' % (quoteattr(classe), props, sub)


# ------------------------------------------------------------------ PyCons (consultation)

def descrittori(proxy):
    d = carica("descrittori.json")
    servizi = d["servizi"].get(proxy)
    if isinstance(servizi, str):  # same services as another proxy
        servizi = d["servizi"].get(servizi)
    return servizi or {}, d["classi"]


def registro_richiesta(r):
    if r.ns not in NS_REGISTRO:
        raise Fault("Namespace %s non gestito" % r.ns, "soapenv:Client")
    proxy, reg = NS_REGISTRO[r.ns]
    if proxy != r.servizio:
        raise Fault("Il servizio %s non risponde al namespace %s" % (r.servizio, r.ns), "soapenv:Client")
    return proxy, reg


def pycons(r):
    if not r.utente:
        raise Fault("CODICEFISCALE")
    if r.dominio is None or r.dominio.get("name") != "JPW":
        raise Fault("Intestazione InvocationDomain mancante o non JPW", "soapenv:Client")
    if r.ns in (NS_FI_SICID, NS_FI_SIECIC):
        return fascicolo_informatico(r)
    proxy, _ = registro_richiesta(r)
    servizi, classi = descrittori(proxy)
    ns = r.ns
    if r.nome == "getServiceNames":
        return '<getServiceNamesResponse xmlns=%s>%s</getServiceNamesResponse>' % (
            quoteattr(ns), "".join(el("item", n, ' xmlns=""') for n in servizi))
    if r.nome == "getServiceDescriptor":
        nome = figlio_testo(r.op, "name", "")
        if nome not in servizi:
            raise Fault("Servizio %s non trovato" % nome)
        d = servizi[nome]
        return ('<getServiceDescriptorResponse xmlns=%s><serviceDescriptor xmlns="" name=%s>%s'
                '<rowClass name=%s/></serviceDescriptor></getServiceDescriptorResponse>') % (
            quoteattr(ns), quoteattr(nome),
            "".join('<params name=%s type=%s/>' % (quoteattr(p[0]), quoteattr(p[1])) for p in d["params"]),
            quoteattr(d["rowClass"]))
    if r.nome == "getRowClassDescriptor":
        nome = figlio_testo(r.op, "name", "")
        if nome not in classi:
            raise Fault("Classe %s non trovata" % nome)
        annidate = {"ProfiloFascicolo": ["InfoParte"], "EventoStorico": ["SubEventiComplementari"]}.get(nome, [])
        return ('<getRowClassDescriptorResponse xmlns=%s><rowClassDescriptor xmlns="" name=%s>%s%s'
                '</rowClassDescriptor></getRowClassDescriptorResponse>') % (
            quoteattr(ns), quoteattr(nome),
            "".join('<property name=%s type="string"/>' % quoteattr(p) for p in classi[nome]),
            "".join('<classRef name=%s/>' % quoteattr(c) for c in annidate))
    if r.nome == "execute":
        return execute(r, proxy, servizi, classi)
    raise Fault("Operazione %s non trovata" % r.nome)


def execute(r, proxy, servizi, classi):
    _, reg_ns = NS_REGISTRO[r.ns]
    nome = figlio_testo(r.op, "name", "")
    if nome not in servizi:
        raise Fault("Servizio %s non trovato" % nome)
    desc = servizi[nome]
    valori = {}
    for c in r.op:
        if locale(c.tag) == "valueSet":
            for v in c:
                if locale(v.tag) == "value":
                    valori[v.get("name", "")] = (v.get("type", "string"), (v.text or "").strip())
    tipi = {}
    for pnome, ptipo, obbligatorio in desc["params"]:
        tipi[pnome] = ptipo
        if pnome not in valori:
            if obbligatorio:
                raise Fault("Parameter not resolved: %s" % pnome)
            continue
        t, v = valori[pnome]
        if t != ptipo:
            raise Fault("Can not set value type %s for parameter %s (%s)" % (t, pnome, ptipo))
        if ptipo == "integer" and not re.fullmatch(r"-?\d+", v):
            raise Fault("Can not set value type integer for parameter %s: %r" % (pnome, v))
        if ptipo == "boolean" and v not in ("true", "false"):
            raise Fault("Can not set value type boolean for parameter %s: %r" % (pnome, v))
        if ptipo == "date":
            giorno_parametro(pnome, v)

    def val(n, predefinito=""):
        return valori[n][1] if n in valori else predefinito

    codice = val("idUfficio") or r.gruppo()
    u = ufficio_per_codice(codice)
    if (u is None or u["codiceGL"] != r.gl or proxy not in servizi_ufficio(u)
            or r.ruolo() != "AVV" or r.gruppo() != codice):
        raise Fault("L'utente %s non puo' eseguire il servizio %s nell'ufficio %s con il ruolo %s"
                    % (r.utente, nome, codice, r.ruolo()))
    registro = val("registro")
    if reg_ns is not None:
        if registro and registro != reg_ns:
            raise Fault("Registro %s non coerente con il servizio (%s)" % (registro, reg_ns))
        registro = reg_ns
    elif registro not in REGISTRI_SIECIC:
        raise Fault("Registro %s non gestito dal SIECIC" % registro)
    cf = (val("codiceFiscale") or val("idUtente") or r.utente).upper()
    miei = [f for f in fascicoli()
            if f["ufficio"] == u["codiceUfficio"] and f["registro"] == registro and visibile(f, cf)]
    date_param = [giorno_parametro(n, valori[n][1]) for n, t, _ in desc["params"] if t == "date" and n in valori]
    classe = desc["rowClass"]
    righe = []

    if nome in ("RicercaInformazioniFascicoloPerPartiGiudiceDate", "RicercaInformazioniFascicoloPerNumero"):
        dal = giorno_parametro("dataIscrizioneDal", val("dataIscrizioneDal")) if val("dataIscrizioneDal") else None
        al = giorno_parametro("dataIscrizioneAl", val("dataIscrizioneAl")) if val("dataIscrizioneAl") else None
        for f in miei:
            iscr = quando(f.get("dataIscrizione"))
            if iscr and ((dal and iscr[0].date() < dal) or (al and iscr[0].date() > al)):
                continue
            if val("cognomeParte") and not any(p.get("cognome", "").upper().startswith(val("cognomeParte").upper())
                                               for p in f.get("parti", [])):
                continue
            if val("nomeParte") and not any(p.get("nome", "").upper().startswith(val("nomeParte").upper())
                                            for p in f.get("parti", [])):
                continue
            if val("giudice") and val("giudice").upper() not in f.get("giudice", "").upper():
                continue
            if "numero" in valori and (int(val("numero")) != f["numero"] or val("anno") != f["anno"]):
                continue
            righe.append(riga(classe, valori_fascicolo(f), classi))

    elif nome in ("Agenda", "RicercaAgenda"):
        dal, al = (date_param + [None, None])[:2]
        for f in miei:
            base = valori_fascicolo(f)
            for e in f.get("eventi", []):
                q = quando(e.get("dataRegistrazione") or e.get("data"))
                if q is None or q[0].date() < dal or q[0].date() > al:
                    continue
                righe.append(riga(classe, dict(base, **valori_evento(e)), classi))

    elif nome == "RicercaScadenze":
        dal, al = (date_param + [None, None])[:2]
        filtro = val("filtroScadenza").upper()
        for f in miei:
            base = valori_fascicolo(f)
            for s in f.get("scadenze", []):
                q = quando(s.get("data"))
                if q is None or q[0].date() < dal or q[0].date() > al:
                    continue
                if filtro and (s.get("tipo") or "").upper() != filtro:
                    continue
                righe.append(riga(classe, dict(base, DATASCADENZA=testo_data(s["data"]), TIPOSCADENZA=s.get("tipo", ""),
                                               DESCSCADENZA=s.get("desc", "")), classi))

    elif nome in ("ProfiloFascicolo", "StoricoFascicolo"):
        if proxy == "JPW_SIECIC":
            trovati = [f for f in miei if f.get("iddfa") and f["iddfa"] == val("idDfa")]
        else:
            trovati = [f for f in miei if f["numero"] == int(val("numero")) and f["anno"] == val("anno").strip()
                       and int(f.get("sub", 0)) == int(val("subpro", "0") or 0)]
        for f in trovati[:1]:
            if nome == "ProfiloFascicolo":
                parti = [riga("InfoParte", {"TIPO": p.get("tipo", ""), "COGNOME": p.get("cognome", ""),
                                            "NOME": p.get("nome", ""), "CODICEFISCALE": p.get("codiceFiscale", ""),
                                            "AVVOCATO": p.get("avvocato", "")}, classi)
                         for p in f.get("parti", [])]
                righe.append(riga(classe, valori_fascicolo(f), classi, [("InfoParte", parti)]))
            else:
                for e in f.get("eventi", []):
                    comp = [riga("SubEventiComplementari", valori_evento(x), classi) for x in e.get("complementari", [])]
                    righe.append(riga(classe, valori_evento(e), classi, [("SubEventiComplementari", comp)]))
    else:
        raise Fault("Servizio %s non trovato" % nome)

    return '<executeResponse xmlns=%s><rowList xmlns="" available="%d" time="0">%s</rowList></executeResponse>' % (
        quoteattr(r.ns), len(righe), "".join(righe))


# ------------------------------------------------------------------ Fascicolo Informatico

class Risposta:
    def __init__(self, xml, allegato=None):
        self.xml = xml
        self.allegato = allegato  # (content id, content type, file name, bytes) for multipart/related


def documento(r, id_doc, per_idcat=False):
    """The document, its case and the bytes of its file (None when the file is missing)."""
    docs = carica("documenti.json")["documenti"]
    richiesto = id_doc
    if per_idcat or id_doc not in docs:
        # SICID downloads by idCat; SIECIC gets whichever of the two the profile gave the client.
        id_doc = next((k for k, d in docs.items() if d.get("idCat") == id_doc), None if per_idcat else id_doc)
    d = docs.get(id_doc or "")
    f = None
    if d is not None:
        f = next((x for x in fascicoli() if x.get("idFascicolo") == d.get("fascicolo")), None)
    u = ufficio_per_codice(f["ufficio"]) if f else None
    reg = figlio_testo(r.op, "registro")
    if (d is None or f is None or u is None or u["codiceGL"] != r.gl or not visibile(f, r.cf_utente)
            or (reg and reg != f["registro"])):
        raise Fault("Documento %s non disponibile" % richiesto)
    percorso = os.path.join(ARG.data, "documenti", d.get("file", ""))
    dati = None
    if d.get("file") and os.path.isfile(percorso):
        with open(percorso, "rb") as fh:
            dati = fh.read()
    return id_doc, d, f, dati


def profilo(id_doc, d, f, dati, con_sgr=True):
    p = {"idDocumento": id_doc, "idCat": d.get("idCat", ""), "idFascicolo": f.get("idRepFascicolo") or d.get("fascicolo", ""),
         "nomeFileOriginale": d.get("nomeFileOriginale", ""), "tipoMIME": d.get("tipoMIME", ""),
         "dimensioneFile": str(len(dati)) if dati is not None else "0",
         "dataDeposito": iso_data(d.get("dataDeposito")), "idDocSuperiore": d.get("superiore", ""),
         "tipoDocumento": d.get("tipoDocumento", ""), "autore": d.get("autore", ""),
         "codFiscMittente": (d.get("depositante") or {}).get("codiceFiscale", "")}
    if con_sgr and d.get("depositante"):
        p["datiSGR"] = {"depositante": d["depositante"]}
    return p


def fascicolo_informatico(r):
    attesi = ("JPW_SICID", "JPW_SIGP") if r.ns == NS_FI_SICID else ("JPW_SIECIC",)
    if r.servizio not in attesi:
        raise Fault("Il servizio %s non risponde al namespace %s" % (r.servizio, r.ns), "soapenv:Client")
    utente = (figlio_testo(r.op, "idUtenteCorrente") or r.utente).upper()
    if utente != r.utente:
        raise Fault("idUtenteCorrente %s diverso dall'utente autenticato" % utente)
    r.cf_utente = utente
    op = r.nome
    apri = '<ns1:%sResponse xmlns:ns1=%s soapenv:encodingStyle="%s">' % (op, quoteattr(r.ns), NS_ENC)
    chiudi = '</ns1:%sResponse>' % op
    ret = op + "Return"

    if op == "estraiMasterDetailAtto":
        id_doc, d, f, dati = documento(r, figlio_testo(r.op, "idDoc"))
        docs = carica("documenti.json")["documenti"]
        # multiRef serialisation: the master and each profile are referenced by href.
        refs = ['<multiRef id="id0" soapenc:root="0" xmlns:soapenc="%s"><docPrimario href="#id1"/>'
                '<docsSecondari href="#id2"/></multiRef>' % NS_ENC,
                '<multiRef id="id1" soapenc:root="0" xmlns:soapenc="%s">%s</multiRef>'
                % (NS_ENC, campi(profilo(id_doc, d, f, dati)))]
        sec = []
        for i, a in enumerate(d.get("allegati", [])):
            da = docs.get(a)
            if da is None:
                continue
            percorso = os.path.join(ARG.data, "documenti", da.get("file", ""))
            dim = open(percorso, "rb").read() if os.path.isfile(percorso) else None
            sec.append('<item href="#id%d"/>' % (3 + i))
            refs.append('<multiRef id="id%d" soapenc:root="0" xmlns:soapenc="%s">%s</multiRef>'
                        % (3 + i, NS_ENC, campi(profilo(a, da, f, dim, False))))
        refs.insert(2, '<multiRef id="id2" soapenc:root="0" xmlns:soapenc="%s">%s</multiRef>' % (NS_ENC, "".join(sec)))
        return apri + '<%s href="#id0"/>' % ret + chiudi + "".join(refs)

    if op == "estraiProfiloDocumento":
        id_doc, d, f, dati = documento(r, figlio_testo(r.op, "idDoc"))
        return apri + "<%s>%s</%s>" % (ret, campi(profilo(id_doc, d, f, dati)), ret) + chiudi

    if op == "estraiListaAttiFascicolo":
        id_fasc = figlio_testo(r.op, "idFascicolo", "")
        docs = carica("documenti.json")["documenti"]
        f = next((x for x in fascicoli() if id_fasc in (x.get("idFascicolo"), x.get("idRepFascicolo"))), None)
        if f is None or not visibile(f, utente) or ufficio_per_codice(f["ufficio"])["codiceGL"] != r.gl:
            raise Fault("Fascicolo %s non disponibile" % id_fasc)
        voci = []
        for k, d in docs.items():
            if d.get("fascicolo") == f.get("idFascicolo"):
                p = os.path.join(ARG.data, "documenti", d.get("file", ""))
                voci.append("<item>%s</item>" % campi(profilo(k, d, f, open(p, "rb").read() if os.path.isfile(p) else None, False)))
        return apri + "<%s>%s</%s>" % (ret, "".join(voci), ret) + chiudi

    if op == "calcolaHash":
        id_doc, d, f, dati = documento(r, figlio_testo(r.op, "idDoc"))
        if dati is None:
            raise Fault("Documento %s non disponibile" % id_doc)
        return apri + '<%s xsi:type="xsd:string">%s</%s>' % (ret, hashlib.md5(dati).hexdigest(), ret) + chiudi

    if op == "downloadDocumento":
        siecic = r.servizio == "JPW_SIECIC"
        ident = figlio_testo(r.op, "idDoc") if siecic else figlio_testo(r.op, "idCat")
        id_doc, d, f, dati = documento(r, ident, per_idcat=not siecic)
        if dati is None:
            raise Fault("Documento %s non disponibile" % ident)
        if siecic:
            return apri + '<%s xsi:type="xsd:base64Binary">%s</%s>' % (
                ret, base64.b64encode(dati).decode("ascii"), ret) + chiudi
        cid = "%s-%s" % (d.get("idCat", id_doc), uuid.uuid4().hex[:8])
        return Risposta(apri + '<%s href="cid:%s"/>' % (ret, cid) + chiudi,
                        (cid, d.get("tipoMIME") or "application/octet-stream", d.get("nomeFileOriginale") or d["file"], dati))

    raise Fault("Operazione %s non trovata" % op)


# ------------------------------------------------------------------ CatalogoServizi

def xml_ufficio(u):
    servizi = "".join("<servizi>%s%s</servizi>" % (el("codice", s["codice"]), "".join(
        "<registri>%s</registri>" % el("codice", x) for x in s.get("registri", []))) for s in u.get("servizi", []))
    base = {k: u.get(k, "") for k in ("codiceUfficio", "codiceGL", "descrizione", "tipoUfficio", "comune",
                                      "provincia", "distretto", "indirizzoPec")}
    return "<return>%s%s</return>" % (campi(base), servizi)


def certificato_ufficio(codice):
    if ufficio_per_codice(codice) is None:
        return None
    proprio = os.path.join(ARG.data, "certificati", codice + ".der")
    percorso = proprio if os.path.isfile(proprio) else os.path.join(ARG.stato, "ufficio.der")
    with open(percorso, "rb") as fh:
        return fh.read()


def catalogo(r):
    if r.ns != NS_SERVIZI:
        raise Fault("Namespace %s non gestito" % r.ns, "soapenv:Client")
    tutti = uffici()
    if r.nome == "getListaUfficiGiudiziari":
        scelti = [xml_ufficio(u) for u in tutti]
    elif r.nome == "getDistretti":
        visti = []
        for u in tutti:
            if u["distretto"] not in visti:
                visti.append(u["distretto"])
        scelti = ["<return>%s</return>" % campi({"codiceDistretto": d, "descrizione": "Distretto di " + d}) for d in visti]
    elif r.nome == "getListaUfficiGiudiziariDistretto":
        distretto = figlio_testo(r.op, "distretto", "")
        filtra = figlio_testo(r.op, "filtraSoppressi", "false") == "true"
        scelti = [xml_ufficio(u) for u in tutti if u["distretto"] == distretto and not (filtra and u.get("soppresso"))]
    elif r.nome == "getCertificato":
        codice = figlio_testo(r.op, "codiceUfficio", "")
        der = certificato_ufficio(codice)
        if der is None:
            raise Fault("Ufficio %s non trovato" % codice)
        scelti = [el("return", base64.b64encode(der).decode("ascii"))]
    else:
        raise Fault("Operazione %s non trovata" % r.nome)
    return '<ser:%sResponse xmlns:ser="%s">%s</ser:%sResponse>' % (r.nome, NS_SERVIZI, "".join(scelti), r.nome)


# ------------------------------------------------------------------ REGINDE

def reginde(r):
    if r.ns != NS_REGINDE:
        raise Fault("Namespace %s non gestito" % r.ns, "soapenv:Client")
    soggetti = carica("reginde.json")["soggetti"]
    if r.nome == "dettagliSoggettoPerCodice":
        cf = figlio_testo(r.op, "codiceFiscale", "").upper()
        trovato = next((s for s in soggetti if s["soggetto"]["codFisc"].upper() == cf), None) if cf else None
    elif r.nome == "dettagliSoggettoPerIndirizzo":
        pec = figlio_testo(r.op, "indirizzo", "").lower()
        trovato = next((s for s in soggetti if pec and (
            (s["soggetto"].get("pec") or "").lower() == pec
            or any((x.get("pec") or "").lower() == pec for x in s.get("ruoliente", [])))), None)
    else:
        raise Fault("Operazione %s non trovata" % r.nome)
    ret = "<return>%s</return>" % campi(trovato) if trovato else ""
    return '<reg:%sResponse xmlns:reg="%s">%s</reg:%sResponse>' % (r.nome, NS_REGINDE, ret, r.nome)


# ------------------------------------------------------------------ HTTP

RE_PYCONS = re.compile(r"^/pda/pycons/([^/]+)/([^/]+)$")
PERCORSI_REGINDE = ("/ServiziInterrogazioneRegindeExt/ServiziInterrogazioneSoggetto",
                    "/servizi/ServiziInterrogazioneRegindeExt/ServiziInterrogazioneSoggetto")


class Gestore(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "PctGatewayStandIn/1.0"
    timeout = 60

    def log_message(self, fmt, *args):
        pass  # one line per request is written by _registra

    def _registra(self, stato, dettaglio, n):
        log("%s [%s] %s %s %s -> %d (%d byte)" % (self.client_address[0], getattr(self, "peer", "-"),
                                                  self.command, self.path, dettaglio, stato, n))

    def _invia(self, stato, corpo, tipo="text/xml; charset=utf-8", dettaglio=""):
        self.send_response(stato)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)
        self._registra(stato, dettaglio, len(corpo))

    def _corpo(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            parti = []
            while True:
                n = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if n == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return b"".join(parti)
                parti.append(self.rfile.read(n))
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def _peer(self):
        try:
            cert = self.connection.getpeercert() or {}
            cn = [v for rdn in cert.get("subject", ()) for k, v in rdn if k == "commonName"]
            self.peer = cn[0] if cn else "?"
        except Exception:
            self.peer = "?"

    def do_GET(self):
        self._peer()
        u = urlsplit(self.path)
        if u.path == "/PST/do/ufficiepda/uffici/ricerca/download.action":
            codice = (parse_qs(u.query).get("codiceUfficio") or [""])[0]
            der = certificato_ufficio(codice)
            if der is not None:
                return self._invia(200, der, "application/x-x509-ca-cert", codice)
        self._invia(404, b"<html><body>Not Found</body></html>", "text/html")

    def do_POST(self):
        self._peer()
        testo = self._corpo()
        percorso = urlsplit(self.path).path
        m = RE_PYCONS.match(percorso)
        if m:
            gl, servizio = m.group(1), m.group(2)
            if not any(u["codiceGL"] == gl and servizio in servizi_ufficio(u) for u in uffici()):
                return self._invia(404, b"<html><body>Not Found</body></html>", "text/html", "GL/servizio sconosciuti")
            gestione = pycons
        elif percorso == "/servizi/CatalogoServizi":
            gl, servizio, gestione = None, None, catalogo
        elif percorso in PERCORSI_REGINDE:
            gl, servizio, gestione = None, None, reginde
        else:
            return self._invia(404, b"<html><body>Not Found</body></html>", "text/html")
        dettaglio = "?"
        try:
            r = Richiesta(testo, self.headers, percorso)
            r.gl, r.servizio = gl, servizio
            dettaglio = r.nome
            if r.nome == "execute":
                dettaglio += ":" + figlio_testo(r.op, "name", "")
            dettaglio += " utente=%s dominio=%s" % (r.utente or "-", r.dominio and "%s/%s" % (r.ruolo(), r.gruppo()))
            risposta = gestione(r)
        except Fault as f:
            codice = f.args[1] if len(f.args) > 1 else "soapenv:Server"
            return self._invia(500, busta_fault(f.args[0], codice).encode("utf-8"), dettaglio=dettaglio + " FAULT " + f.args[0])
        if isinstance(risposta, Risposta) and risposta.allegato:
            cid, tipo, nome, dati = risposta.allegato
            confine = "----=_Part_%s" % uuid.uuid4().hex
            xml = busta(risposta.xml).encode("utf-8")
            corpo = (("--%s\r\nContent-Type: text/xml; charset=UTF-8\r\nContent-Transfer-Encoding: binary\r\n"
                      "Content-Id: <soap-root>\r\n\r\n" % confine).encode("ascii") + xml +
                     ("\r\n--%s\r\nContent-Type: %s\r\nContent-Transfer-Encoding: binary\r\nContent-Id: <%s>\r\n"
                      "Content-Disposition: attachment; filename=\"%s\"\r\n\r\n" % (confine, tipo, cid, nome)).encode("utf-8")
                     + dati + ("\r\n--%s--\r\n" % confine).encode("ascii"))
            return self._invia(200, corpo, 'multipart/related; type="text/xml"; start="<soap-root>"; boundary="%s"' % confine,
                               dettaglio + " allegato " + nome)
        xml = risposta.xml if isinstance(risposta, Risposta) else risposta
        self._invia(200, busta(xml).encode("utf-8"), dettaglio=dettaglio)


class Server(ThreadingHTTPServer):
    daemon_threads = True
    allow_reuse_address = True

    def __init__(self, indirizzo, contesto):
        self.contesto = contesto
        super().__init__(indirizzo, Gestore)

    def finish_request(self, request, client_address):
        # The TLS handshake runs in the connection's own thread, so a slow client blocks no one.
        try:
            request.settimeout(60)
            tls = self.contesto.wrap_socket(request, server_side=True)
        except (ssl.SSLError, OSError) as e:
            log("%s TLS rifiutato: %s" % (client_address[0], e))
            return
        try:
            self.RequestHandlerClass(tls, client_address, self)
        except (ConnectionError, socket.timeout, ssl.SSLError) as e:
            log("%s connessione chiusa: %s" % (client_address[0], e))
        finally:
            # close_notify first, so a client reading to the end of the stream sees a clean close.
            try:
                tls.settimeout(1)
                tls.unwrap().close()
            except (OSError, ValueError):
                tls.close()


def main():
    global ARG
    p = argparse.ArgumentParser(description="Stand-in for the ministry gateway (test).")
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--port", type=int, default=int(os.environ.get("PCT_GATEWAY_PORT", "8443")))
    p.add_argument("--stato", default=os.environ.get("PCT_STATO", os.path.join(QUI, "..", "token", "state")),
                   help="state folder of stubs/token/setup.sh (ca.pem, server.pem/key, ufficio.der)")
    p.add_argument("--data", default=os.environ.get("PCT_GATEWAY_DATA", os.path.join(QUI, "data")))
    ARG = p.parse_args()
    ARG.stato = os.path.abspath(ARG.stato)
    ARG.data = os.path.abspath(ARG.data)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.minimum_version = ssl.TLSVersion.TLSv1_2
    ctx.maximum_version = ssl.TLSVersion.TLSv1_2
    ctx.load_cert_chain(os.path.join(ARG.stato, "server.pem"), os.path.join(ARG.stato, "server.key"))
    ctx.load_verify_locations(os.path.join(ARG.stato, "ca.pem"))
    ctx.verify_mode = ssl.CERT_REQUIRED
    srv = Server((ARG.host, ARG.port), ctx)
    log("gateway di prova su https://%s:%d (dati %s, stato %s)" % (ARG.host, srv.server_address[1], ARG.data, ARG.stato))
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        srv.server_close()


if __name__ == "__main__":
    main()
