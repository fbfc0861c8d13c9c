#!/usr/bin/env python3
"""Stand-in for the Ministry of Finance e-Deklaracje gateway (bramka e-Deklaracji): a SOAP 1.2
service at .../uslugi/dokumenty, under /testowa (test gateway) and /robocza (working gateway), and
its bulk twin under /testowa-zbiorcza and /robocza-zbiorcza.

Methods, as EdProcessor calls them (the request's Body holds <method><document>TEXT</document>):
  sendDocument        TEXT = base64 of a signed XML document (ds:Signature with SignatureValue and
                      X509Certificate); sendUnsignDocument: base64 of a declaration holding
                      podp:DaneAutoryzujace. The document is decoded, checked and kept under a new
                      reference number: status 300 and refId; a document it cannot read gets 408
                      and no refId.
  requestUPO          TEXT = the reference number: status 200 with the UPO (receipt) built from the
                      kept document; an authorised document whose podp:Kwota differs from the
                      income held for its PESEL or NIP in bramka_przychody.txt gets 414 and no UPO;
                      an unknown number gets 400.
Bulk (only under the -zbiorcza prefixes), answering like their twins:
  wyslijDokumentZbiorczy  TEXT = base64 of a signed XML document whose ds:Object Dokument holds as
                      its text the base64 of a zip with dane.xml; it is unpacked and checked.
  pobierzUPO          like requestUPO.
Answers carry ns:refId, ns:status, ns:statusOpis and ns:upo. Each gateway keeps its own documents.
Usage: python3 stubs/bramka.py [port]   (127.0.0.1, port 18081 by default)
"""
import base64
import datetime
import decimal
import hashlib
import http.server
import io
import os
import secrets
import sys
import threading
import xml.etree.ElementTree as ET
import zipfile
from xml.sax.saxutils import escape

SOAP = "http://www.w3.org/2003/05/soap-envelope"
NS = "http://e-deklaracje.mf.gov.pl/"
DS = "http://www.w3.org/2000/09/xmldsig#"
PODP = "http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/"
STATUSY = {
    200: "Przetwarzanie dokumentu zakończone poprawnie, pobierz UPO",
    300: "Dokument przyjęty, w trakcie przetwarzania",
    400: "Brak dokumentu o podanym numerze referencyjnym",
    408: "Dokument nie może zostać odczytany lub nie ma wymaganej struktury",
    414: "Dane autoryzujące niezgodne z danymi podatnika",
}
BRAMKI = ("testowa", "robocza", "testowa-zbiorcza", "robocza-zbiorcza")

dokumenty = {}  # (bramka, refId) -> kept document
blokada = threading.Lock()


def przychody():
    """Income from the previous year's return per PESEL or NIP (the authorisation amount)."""
    wynik = {}
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "bramka_przychody.txt"), encoding="utf-8") as f:
        for linia in f:
            pola = linia.split("#")[0].split()
            if len(pola) == 2:
                wynik[pola[0]] = decimal.Decimal(pola[1])
    return wynik


def teraz():
    return datetime.datetime.now().replace(microsecond=0)


def lokalna(el):
    return el.tag.rsplit("}", 1)[-1]


def pierwszy(korzen, nazwa, ns=None):
    for el in korzen.iter():
        if lokalna(el) == nazwa and (ns is None or el.tag.startswith("{" + ns + "}")):
            return el
    return None


def przyjmij(bramka, tekst, podpisany, zbiorczy=False):
    """Decodes and checks a document; keeps it and returns its reference number, or None."""
    try:
        dane = base64.b64decode(tekst.strip(), validate=True)
        korzen = ET.fromstring(dane)
    except Exception:
        return None
    if podpisany:
        podpis = pierwszy(korzen, "Signature", DS)
        wartosc = pierwszy(podpis, "SignatureValue", DS) if podpis is not None else None
        cert = pierwszy(podpis, "X509Certificate", DS) if podpis is not None else None
        if wartosc is None or not (wartosc.text or "").strip() or cert is None or not (cert.text or "").strip():
            return None
        autoryzacja = None
        if zbiorczy:
            try:
                obiekt = [o for o in podpis.iter("{%s}Object" % DS) if o.get("Id") == "Dokument"][0]
                with zipfile.ZipFile(io.BytesIO(base64.b64decode(obiekt.text.strip(), validate=True))) as z:
                    korzen = ET.fromstring(z.read("dane.xml"))
            except Exception:
                return None
    else:
        autoryzacja = pierwszy(korzen, "DaneAutoryzujace", PODP)
        if autoryzacja is None:
            return None
    kod = pierwszy(korzen, "KodFormularza")
    if kod is None:
        return None
    ref = secrets.token_hex(16)
    with blokada:
        dokumenty[(bramka, ref)] = {
            "dane": dane, "wplyw": teraz(), "stempel": datetime.datetime.now().astimezone().isoformat(), "kod": kod.text or "",
            "kodSystemowy": kod.get("kodSystemowy", ""), "autoryzacja": autoryzacja, "upo": None}
    return ref


def upo(bramka, ref):
    """Returns (status, UPO text or None) for a kept document."""
    with blokada:
        dok = dokumenty.get((bramka, ref.strip()))
    if dok is None:
        return 400, None
    if dok["autoryzacja"] is not None:
        aut = dok["autoryzacja"]
        ident = pierwszy(aut, "PESEL", PODP)
        if ident is None:
            ident = pierwszy(aut, "NIP", PODP)
        kwota = pierwszy(aut, "Kwota", PODP)
        try:
            zgodna = przychody().get((ident.text or "").strip()) == decimal.Decimal((kwota.text or "").strip())
        except Exception:
            zgodna = False
        if not zgodna:
            return 414, None
    if dok["upo"] is None:
        wplyw = dok["wplyw"]
        dok["upo"] = (
            '<?xml version="1.0" encoding="UTF-8"?>'
            '<Potwierdzenie xmlns="http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Potwierdzenie/"'
            ' xmlns:xades="http://uri.etsi.org/01903/v1.3.2#">'
            "<NazwaPodmiotuPrzyjmujacego>Ministerstwo Finansów</NazwaPodmiotuPrzyjmujacego>"
            "<NumerReferencyjny>%s</NumerReferencyjny>"
            "<DataWplyniecia>%s</DataWplyniecia>"
            "<SkrotDokumentu>%s</SkrotDokumentu>"
            '<KodFormularza kodSystemowy="%s">%s</KodFormularza>'
            "<StempelCzasu>%s</StempelCzasu>"
            "<xades:QualifyingProperties><xades:SignedProperties><xades:SignedSignatureProperties>"
            "<xades:SigningTime>%s</xades:SigningTime>"
            "</xades:SignedSignatureProperties></xades:SignedProperties></xades:QualifyingProperties>"
            "</Potwierdzenie>" % (
                ref.strip(), wplyw.isoformat(), base64.b64encode(hashlib.sha1(dok["dane"]).digest()).decode(),
                escape(dok["kodSystemowy"], {'"': "&quot;"}), escape(dok["kod"]),
                dok["stempel"], teraz().isoformat()))
    return 200, dok["upo"]


def odpowiedz(metoda, status, ref=None, tresc_upo=None):
    czesci = ["<ns:%sResponse>" % metoda]
    if ref:
        czesci.append("<ns:refId>%s</ns:refId>" % ref)
    czesci.append("<ns:status>%d</ns:status><ns:statusOpis>%s</ns:statusOpis>" % (status, escape(STATUSY[status])))
    if tresc_upo:
        czesci.append("<ns:upo>%s</ns:upo>" % escape(tresc_upo))
    czesci.append("</ns:%sResponse>" % metoda)
    return ('<?xml version="1.0" encoding="UTF-8"?><soap:Envelope xmlns:soap="%s" xmlns:ns="%s"><soap:Body>%s'
            "</soap:Body></soap:Envelope>" % (SOAP, NS, "".join(czesci)))


class Obsluga(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def wyslij(self, kod, tekst, typ="application/soap+xml; charset=utf-8"):
        dane = tekst.encode("utf-8")
        self.send_response(kod)
        self.send_header("Content-Type", typ)
        self.send_header("Content-Length", str(len(dane)))
        self.end_headers()
        self.wfile.write(dane)

    def do_POST(self):
        czesci = self.path.split("?")[0].strip("/").split("/")
        dlugosc = int(self.headers.get("Content-Length") or 0)
        cialo = self.rfile.read(dlugosc)
        if len(czesci) != 3 or czesci[1:] != ["uslugi", "dokumenty"] or czesci[0] not in BRAMKI:
            self.wyslij(404, "Nie ma takiej usługi: " + self.path, "text/plain; charset=utf-8")
            return
        bramka = czesci[0]
        try:
            body = ET.fromstring(cialo).find("{%s}Body" % SOAP)
            zadanie = list(body)[0]
            metoda = lokalna(zadanie)
            dokument = pierwszy(zadanie, "document")
            tekst = dokument.text or ""
        except Exception:
            self.wyslij(400, "Niepoprawne żądanie SOAP", "text/plain; charset=utf-8")
            return
        zbiorcza = bramka.endswith("-zbiorcza")
        if metoda in ("sendDocument", "sendUnsignDocument") and not zbiorcza or metoda == "wyslijDokumentZbiorczy" and zbiorcza:
            ref = przyjmij(bramka, tekst, metoda != "sendUnsignDocument", zbiorcza)
            self.wyslij(200, odpowiedz(metoda, 300 if ref else 408, ref))
        elif metoda == ("pobierzUPO" if zbiorcza else "requestUPO"):
            status, tresc = upo(bramka, tekst)
            self.wyslij(200, odpowiedz(metoda, status, None, tresc))
        else:
            self.wyslij(400, "Nieznana metoda: " + metoda, "text/plain; charset=utf-8")

    def log_message(self, format, *args):
        sys.stderr.write("bramka: " + (format % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 18081
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Obsluga).serve_forever()
