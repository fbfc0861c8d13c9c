#!/usr/bin/env python3
"""Stand-in for the Ministry of Finance JPK document service (e-dokumenty, .../api/Storage) and
its blob storage, on 127.0.0.1:18082, for the environments /testowa and /robocza.

- POST /{env}/api/Storage/InitUploadSigned: the InitUpload document inside a signature (XAdES
  from a certificate: the references' digests and the RSA signature value are checked with the
  certificate in KeyInfo; or the ePUAP stand-in's Trusted Profile signature: its value is
  recomputed). Answers ReferenceNumber and RequestToUploadFileList (the blob to PUT here).
- PUT /blob/{env}/{name}: keeps the body when its length and MD5 are those declared.
- POST /{env}/api/Storage/FinishUpload: every named blob must have been uploaded.
- GET /{env}/api/Storage/Status/{ReferenceNumber}: code 200 with the UPO after FinishUpload.

Its data (sessions.json and the blobs) lives in the folder given as the first argument
(default: a new temporary folder).
Usage: python3 stubs/edokumenty.py [folder]
"""
import base64
import datetime
import hashlib
import json
import os
import sys
import tempfile
import threading
import uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.dom import minidom

PORT = 18082
DS = 'http://www.w3.org/2000/09/xmldsig#'
MF = 'http://e-dokumenty.mf.gov.pl'
PZ = 'urn:paka:profil-zaufany'
SKROTY = {'sha1': (hashlib.sha1, '3021300906052b0e03021a05000414'),
          'sha256': (hashlib.sha256, '3031300d060960864801650304020105000420'),
          'sha512': (hashlib.sha512, '3051300d060960864801650304020305000440')}
KATALOG = sys.argv[1] if len(sys.argv) > 1 else tempfile.mkdtemp(prefix='edokumenty-')
BLOKADA = threading.Lock()


class Odmowa(Exception):
    pass


def c14n(el, w_zakresie=None, wypisane=None):
    """Inclusive Canonical XML 1.0 (no comments) of the subtree of a minidom element."""
    if w_zakresie is None:
        w_zakresie, p, przodkowie = {}, el.parentNode, []
        while p is not None and p.nodeType == p.ELEMENT_NODE:
            przodkowie.append(p)
            p = p.parentNode
        for a in reversed(przodkowie):
            w_zakresie.update((k, v) for k, v in a.attributes.items() if k == 'xmlns' or k.startswith('xmlns:'))
        wypisane = {}
    zakres = dict(w_zakresie)
    zakres.update((k, v) for k, v in el.attributes.items() if k == 'xmlns' or k.startswith('xmlns:'))
    nowe = sorted((k, v) for k, v in zakres.items() if wypisane.get(k, '' if k == 'xmlns' else None) != v)
    atrybuty = sorted((a for a in el.attributes.values() if a.name != 'xmlns' and not a.name.startswith('xmlns:')),
                      key=lambda a: (a.namespaceURI or '', a.localName))
    esc = lambda t: t.replace('&', '&amp;').replace('<', '&lt;').replace('"', '&quot;').replace('\t', '&#x9;').replace('\n', '&#xA;').replace('\r', '&#xD;')
    wynik = '<' + el.tagName + ''.join(' %s="%s"' % (k, esc(v)) for k, v in nowe)
    wynik += ''.join(' %s="%s"' % (a.name, esc(a.value)) for a in atrybuty) + '>'
    dalej = dict(wypisane)
    dalej.update(nowe)
    for d in el.childNodes:
        if d.nodeType == d.ELEMENT_NODE:
            wynik += c14n(d, zakres, dalej)
        elif d.nodeType in (d.TEXT_NODE, d.CDATA_SECTION_NODE):
            wynik += d.data.replace('&', '&amp;').replace('<', '&lt;').replace('>', '&gt;').replace('\r', '&#xD;')
        elif d.nodeType == d.PROCESSING_INSTRUCTION_NODE:
            wynik += '<?%s %s?>' % (d.target, d.data)
    return wynik + '</' + el.tagName + '>'


def der(b, i):
    """One DER element at i: (tag, start of content, end)."""
    tag, dl, i = b[i], b[i + 1], i + 2
    if dl & 0x80:
        n = dl & 0x7f
        dl, i = int.from_bytes(b[i:i + n], 'big'), i + n
    return tag, i, i + dl


def dzieci(b, s, e):
    while s < e:
        t, cs, ce = der(b, s)
        yield t, cs, ce
        s = ce


def klucz_publiczny(cert):
    """RSA modulus and exponent from an X.509 certificate (DER)."""
    _, s, e = der(cert, 0)
    _, s, e = der(cert, s)
    pola = [p for p in dzieci(cert, s, e) if p[0] != 0xa0]
    _, s, e = list(dzieci(cert, pola[5][1], pola[5][2]))[1]
    _, s, e = der(cert, s + 1)
    return [int.from_bytes(cert[cs:ce], 'big') for _, cs, ce in dzieci(cert, s, e)]


def alg(uri):
    for nazwa in SKROTY:
        if uri.endswith(nazwa):
            return nazwa
    raise Odmowa('Nieobsługiwany algorytm ' + uri)


def jeden(el, ns, nazwa):
    lista = el.getElementsByTagNameNS(ns, nazwa)
    if not lista:
        raise Odmowa('Brak elementu ' + nazwa)
    return lista[0]


def tekst(el):
    return ''.join(d.data for d in el.childNodes if d.nodeType == d.TEXT_NODE).strip()


def sprawdz_xades(dok, podpis):
    """Checks every reference's digest and the RSA signature value over SignedInfo."""
    ids = {e.getAttribute('Id'): e for e in dok.getElementsByTagName('*') if e.hasAttribute('Id')}
    info = jeden(podpis, DS, 'SignedInfo')
    podpisane = []
    for ref in info.getElementsByTagNameNS(DS, 'Reference'):
        cel = ids.get(ref.getAttribute('URI').lstrip('#'))
        if cel is None:
            raise Odmowa('Brak elementu wskazanego przez ' + ref.getAttribute('URI'))
        skrot = SKROTY[alg(jeden(ref, DS, 'DigestMethod').getAttribute('Algorithm'))][0]
        if base64.b64encode(skrot(c14n(cel).encode('utf-8')).digest()).decode() != tekst(jeden(ref, DS, 'DigestValue')):
            raise Odmowa('Skrót elementu ' + ref.getAttribute('URI') + ' nie zgadza się')
        podpisane.append(cel)
    n, e = klucz_publiczny(base64.b64decode(tekst(jeden(podpis, DS, 'X509Certificate'))))
    skrot, prefiks = SKROTY[alg(jeden(info, DS, 'SignatureMethod').getAttribute('Algorithm'))]
    k = (n.bit_length() + 7) // 8
    wartosc = int.from_bytes(base64.b64decode(tekst(jeden(podpis, DS, 'SignatureValue'))), 'big')
    oczekiwane = bytes.fromhex(prefiks) + skrot(c14n(info).encode('utf-8')).digest()
    if pow(wartosc, e, n).to_bytes(k, 'big') != b'\x00\x01' + b'\xff' * (k - len(oczekiwane) - 3) + b'\x00' + oczekiwane:
        raise Odmowa('Nieprawidłowa wartość podpisu')
    return podpisane


def sprawdz_profil_zaufany(tresc):
    """The ePUAP stand-in's signature: SHA-256 over the document, the user's data and the time."""
    korzen = ET.fromstring(tresc)
    dokument = korzen.find('{%s}Dokument/{%s}InitUpload' % (PZ, MF))
    dane, czas, wartosc = (korzen.find('{%s}%s' % (PZ, n)) for n in ('DanePodpisujacego', 'CzasPodpisu', 'WartoscPodpisu'))
    if dokument is None or dane is None or czas is None or wartosc is None:
        raise Odmowa('Niekompletny podpis Profilem Zaufanym')
    kanon = lambda el: ET.canonicalize(ET.tostring(el, encoding='unicode'), rewrite_prefixes=True)
    if base64.b64encode(hashlib.sha256((kanon(dokument) + kanon(dane) + czas.text).encode('utf-8')).digest()).decode() != wartosc.text:
        raise Odmowa('Nieprawidłowa wartość podpisu Profilem Zaufanym')


def init_upload(tresc):
    """The signed InitUpload element (minidom), after checking its signature."""
    try:
        dok = minidom.parseString(tresc)
    except Exception as e:
        raise Odmowa('Nieczytelny dokument: %s' % e)
    korzen = dok.documentElement
    init = jeden(dok, MF, 'InitUpload')
    if korzen.namespaceURI == DS and korzen.localName == 'Signature':
        podpisane = sprawdz_xades(dok, korzen)
        if not any(p is init or init in p.getElementsByTagNameNS(MF, 'InitUpload') for p in podpisane):
            raise Odmowa('InitUpload nie jest objęty podpisem')
    elif korzen.namespaceURI == PZ and korzen.localName == 'PodpisZaufany':
        sprawdz_profil_zaufany(tresc)
    else:
        raise Odmowa('Dokument nie jest podpisany')
    return init


def sesje(zmiana=None):
    plik = os.path.join(KATALOG, 'sessions.json')
    with BLOKADA:
        dane = json.load(open(plik, encoding='utf-8')) if os.path.exists(plik) else {}
        if zmiana:
            wynik = zmiana(dane)
            json.dump(dane, open(plik, 'w', encoding='utf-8'), indent=1)
            return wynik
        return dane


class Obsluga(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def odpowiedz(self, kod, tresc=None, typ='application/json; charset=utf-8'):
        dane = b'' if tresc is None else (json.dumps(tresc, ensure_ascii=False) if isinstance(tresc, dict) else tresc).encode('utf-8')
        self.send_response(kod)
        if tresc is not None:
            self.send_header('Content-Type', typ)
        self.send_header('Content-Length', str(len(dane)))
        self.end_headers()
        self.wfile.write(dane)

    def czytaj(self):
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def sciezka(self):
        czesci = self.path.split('/')
        return czesci[1], '/'.join(czesci[2:])

    def do_POST(self):
        env, reszta = self.sciezka()
        tresc = self.czytaj()
        if env not in ('testowa', 'robocza'):
            return self.odpowiedz(404, {'Code': 404, 'Message': 'Nieznana ścieżka'})
        if reszta == 'api/Storage/InitUploadSigned':
            try:
                init = init_upload(tresc)
                plik = jeden(init, MF, 'FileSignature')
                dlugosc, md5 = int(tekst(jeden(plik, MF, 'ContentLength'))), tekst(jeden(plik, MF, 'HashValue'))
                nazwa, dokument = tekst(jeden(plik, MF, 'FileName')), jeden(init, MF, 'Document')
                skrot, forma = tekst(jeden(dokument, MF, 'HashValue')), jeden(dokument, MF, 'FormCode')
            except (Odmowa, ValueError) as e:
                return self.odpowiedz(400, {'Code': 120, 'Message': 'Błąd weryfikacji dokumentu inicjującego: %s' % e})
            ref, blob = uuid.uuid4().hex, str(uuid.uuid4())
            sesje(lambda d: d.__setitem__(ref, {'env': env, 'blob': blob, 'plik': nazwa, 'dlugosc': dlugosc, 'md5': md5,
                                                 'skrot': skrot, 'formularz': tekst(forma), 'zakonczona': None}))
            return self.odpowiedz(200, {'ReferenceNumber': ref, 'TimeoutInSec': 900, 'RequestToUploadFileList': [{
                'BlobName': blob, 'FileName': nazwa, 'Url': 'http://127.0.0.1:%d/blob/%s/%s' % (PORT, env, blob),
                'Method': 'PUT', 'HeaderList': [{'Key': 'Content-MD5', 'Value': md5}, {'Key': 'x-ms-blob-type', 'Value': 'BlockBlob'}]}]})
        if reszta == 'api/Storage/FinishUpload':
            try:
                zadanie = json.loads(tresc)
                ref, bloby = zadanie['ReferenceNumber'], zadanie['AzureBlobNameList']
            except (ValueError, KeyError, TypeError) as e:
                return self.odpowiedz(400, {'Message': 'Nieczytelne żądanie', 'Errors': [str(e)]})

            def zakoncz(d):
                s = d.get(ref)
                if s is None or s['env'] != env:
                    return ['Nieznany numer referencyjny ' + ref]
                bledy = ['Plik %s nie został przesłany' % b for b in bloby if b != s['blob'] or not os.path.exists(os.path.join(KATALOG, b))]
                if not bledy:
                    s['zakonczona'] = datetime.datetime.now().strftime('%Y-%m-%dT%H:%M:%S')
                return bledy
            bledy = sesje(zakoncz)
            if bledy:
                return self.odpowiedz(400, {'Message': 'Nie zakończono wysyłki', 'Errors': bledy})
            return self.odpowiedz(200, {})
        return self.odpowiedz(404, {'Code': 404, 'Message': 'Nieznana ścieżka'})

    def do_PUT(self):
        czesci = self.path.split('/')
        tresc = self.czytaj()
        s = next((s for s in sesje().values() if len(czesci) == 4 and s['env'] == czesci[2] and s['blob'] == czesci[3]), None)
        md5 = base64.b64encode(hashlib.md5(tresc).digest()).decode()
        blad = None
        if czesci[1] != 'blob' or s is None:
            blad = ('BlobNotFound', 'Nieznany plik')
        elif len(tresc) != s['dlugosc']:
            blad = ('InvalidBlobLength', 'Długość %d zamiast zadeklarowanej %d' % (len(tresc), s['dlugosc']))
        elif md5 != s['md5'] or self.headers.get('Content-MD5') != s['md5']:
            blad = ('Md5Mismatch', 'MD5 %s zamiast zadeklarowanego %s' % (md5, s['md5']))
        if blad:
            return self.odpowiedz(400, '<?xml version="1.0" encoding="utf-8"?><Error><Code>%s</Code><Message>%s</Message></Error>' % blad,
                                  'application/xml; charset=utf-8')
        with open(os.path.join(KATALOG, czesci[3]), 'wb') as f:
            f.write(tresc)
        self.odpowiedz(201)

    def do_GET(self):
        env, reszta = self.sciezka()
        ref = reszta[len('api/Storage/Status/'):] if reszta.startswith('api/Storage/Status/') else None
        s = sesje().get(ref) if ref else None
        if s is None or s['env'] != env:
            return self.odpowiedz(400, {'Code': 404, 'Description': 'Nieznany numer referencyjny'})
        if not s['zakonczona']:
            return self.odpowiedz(200, {'Code': 100, 'Description': 'Wysyłka nie została zakończona'})
        with open(os.path.join(KATALOG, s['blob']), 'rb') as f:
            skrot_pliku = base64.b64encode(hashlib.sha256(f.read()).digest()).decode()
        upo = ET.Element('Potwierdzenie', xmlns=MF)
        for nazwa, wartosc in (('NazwaPodmiotuPrzyjmujacego', 'Ministerstwo Finansów (stand-in, %s)' % env),
                               ('NumerReferencyjny', ref), ('DataWplyniecia', s['zakonczona']),
                               ('KodFormularza', s['formularz']), ('NazwaPliku', s['plik']),
                               ('SkrotDokumentu', s['skrot']), ('SkrotPliku', skrot_pliku),
                               ('StempelCzasu', s['zakonczona'])):
            ET.SubElement(upo, nazwa).text = wartosc
        self.odpowiedz(200, {'Code': 200, 'Description': 'Przetwarzanie dokumentu zakończone poprawnie, pobierz UPO',
                             'Upo': '<?xml version="1.0" encoding="UTF-8"?>' + ET.tostring(upo, encoding='unicode'),
                             'Timestamp': s['zakonczona']})

    def log_message(self, fmt, *args):
        sys.stderr.write('edokumenty: ' + fmt % args + '\n')


if __name__ == '__main__':
    os.makedirs(KATALOG, exist_ok=True)
    ThreadingHTTPServer(('127.0.0.1', PORT), Obsluga).serve_forever()
