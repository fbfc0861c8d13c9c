#!/usr/bin/env python3
"""Stand-in for the ePUAP Trusted Profile signing service (Profil Zaufany) that EpuapDlg calls,
on 127.0.0.1:18083/tpSigning.

POST application/x-www-form-urlencoded login, haslo and dokument (base64 of the document's UTF-8
XML). The login and the password's SHA-256 are checked against its users file
(stubs/epuap_uzytkownicy.json, or the file given as the first argument); then it answers the
document signed by the Trusted Profile: the document inside a PodpisZaufany element carrying the
user's data, the signing time and a signature value (SHA-256 over the canonical document, the
user's data and the time, which the JPK service stand-in recomputes). A wrong login or password
gets 403 with the refusal text.
Usage: python3 stubs/epuap.py [users.json]
"""
import base64
import datetime
import hashlib
import json
import os
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

PORT = 18083
PZ = 'urn:paka:profil-zaufany'
UZYTKOWNICY = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), 'epuap_uzytkownicy.json')
ET.register_namespace('pz', PZ)
ET.register_namespace('', 'http://e-dokumenty.mf.gov.pl')


def podpisz(dokument, uzytkownik):
    kanon = lambda el: ET.canonicalize(ET.tostring(el, encoding='unicode'), rewrite_prefixes=True)
    korzen = ET.Element('{%s}PodpisZaufany' % PZ)
    ET.SubElement(korzen, '{%s}Dokument' % PZ).append(dokument)
    dane = ET.SubElement(korzen, '{%s}DanePodpisujacego' % PZ)
    for pole, nazwa in (('imie', 'Imie'), ('nazwisko', 'Nazwisko'), ('pesel', 'PESEL'), ('login', 'IdentyfikatorUzytkownika')):
        ET.SubElement(dane, '{%s}%s' % (PZ, nazwa)).text = uzytkownik[pole]
    czas = ET.SubElement(korzen, '{%s}CzasPodpisu' % PZ)
    czas.text = datetime.datetime.now().astimezone().isoformat(timespec='seconds')
    wartosc = hashlib.sha256((kanon(dokument) + kanon(dane) + czas.text).encode('utf-8')).digest()
    ET.SubElement(korzen, '{%s}WartoscPodpisu' % PZ, algorytm='SHA-256').text = base64.b64encode(wartosc).decode()
    return '<?xml version="1.0" encoding="UTF-8"?>' + ET.tostring(korzen, encoding='unicode')


class Obsluga(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def odpowiedz(self, kod, tekst, typ='text/plain; charset=utf-8'):
        dane = tekst.encode('utf-8')
        self.send_response(kod)
        self.send_header('Content-Type', typ)
        self.send_header('Content-Length', str(len(dane)))
        self.end_headers()
        self.wfile.write(dane)

    def do_POST(self):
        pola = parse_qs(self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8'))
        if self.path != '/tpSigning':
            return self.odpowiedz(404, 'Nieznana usługa')
        login, haslo = pola.get('login', [''])[0], pola.get('haslo', [''])[0]
        skrot = hashlib.sha256(haslo.encode('utf-8')).hexdigest()
        uzytkownik = next((u for u in json.load(open(UZYTKOWNICY, encoding='utf-8'))
                           if u['login'] == login and u['haslo_sha256'] == skrot), None)
        if uzytkownik is None:
            return self.odpowiedz(403, 'Odmowa: nieprawidłowy login lub hasło Profilu Zaufanego.')
        try:
            dokument = ET.fromstring(base64.b64decode(pola['dokument'][0]))
        except Exception as e:
            return self.odpowiedz(400, 'Nieczytelny dokument do podpisu: %s' % e)
        self.odpowiedz(200, podpisz(dokument, uzytkownik), 'application/xml; charset=utf-8')

    def log_message(self, fmt, *args):
        sys.stderr.write('epuap: ' + fmt % args + '\n')


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', PORT), Obsluga).serve_forever()
