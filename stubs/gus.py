#!/usr/bin/env python3
"""Stand-in for the GUS REGON database service BIR 1.1 (UslugaBIRzewnPubl, SOAP 1.2 with
WS-Addressing, answers in MTOM multipart as the real WCF service does): Zaloguj, DaneSzukajPodmioty
(by Nip, session id in the HTTP header "sid"), Wyloguj. Looks entities up in gus_rejestr.csv.
Listens on 127.0.0.1:18084, path /wsBIR/UslugaBIRzewnPubl.svc.
Usage: python3 stubs/gus.py [user key, default c0ffee0123456789abcd]"""
import csv, os, re, secrets, sys, uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

SCIEZKA = '/wsBIR/UslugaBIRzewnPubl.svc'
KLUCZ = sys.argv[1] if len(sys.argv) > 1 else 'c0ffee0123456789abcd'
NS = 'http://CIS/BIR/PUBL/2014/07'
NS_DANE = NS + '/DataContract'
AKCJA = NS + '/IUslugaBIRzewnPubl/'
SOAP = 'http://www.w3.org/2003/05/soap-envelope'
WSA = 'http://www.w3.org/2005/08/addressing'

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'gus_rejestr.csv'), encoding='utf-8') as f:
    REJESTR = list(csv.DictReader(f, delimiter=';'))
SESJE = set()


def tekst(el, sciezka):
    w = el.find(sciezka)
    return (w.text or '').strip() if w is not None else ''


def zaloguj(tresc, sid):
    if tekst(tresc, '{%s}Zaloguj/{%s}pKluczUzytkownika' % (NS, NS)) != KLUCZ:
        return ''
    nowy = secrets.token_hex(10)
    SESJE.add(nowy)
    return nowy


def szukaj(tresc, sid):
    if sid not in SESJE:
        return ''
    nip = tekst(tresc, '{%s}DaneSzukajPodmioty/{%s}pParametryWyszukiwania/{%s}Nip' % (NS, NS, NS_DANE))
    dane = [w for w in REJESTR if nip and w['Nip'] == nip]
    if not dane:
        return ('<root><dane><ErrorCode>4</ErrorCode><ErrorMessagePl>Nie znaleziono podmiotu dla podanych kryteriów wyszukiwania.</ErrorMessagePl>'
                '<ErrorMessageEn>No data found for the specified search criteria.</ErrorMessageEn><Nip>%s</Nip></dane></root>' % escape(nip))
    return '<root>' + ''.join('<dane>' + ''.join('<%s>%s</%s>' % (k, escape(v), k) for k, v in w.items()) + '</dane>' for w in dane) + '</root>'


def wyloguj(tresc, sid):
    s = tekst(tresc, '{%s}Wyloguj/{%s}pIdentyfikatorSesji' % (NS, NS))
    if s in SESJE:
        SESJE.discard(s)
        return 'true'
    return 'false'


METODY = {'Zaloguj': zaloguj, 'DaneSzukajPodmioty': szukaj, 'Wyloguj': wyloguj}


class Obsluga(BaseHTTPRequestHandler):
    def do_POST(self):
        dane = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8', 'replace')
        if self.path.split('?')[0] != SCIEZKA:
            return self.odpowiedz(404, 'text/plain', b'')
        m = re.search(r'<([\w.-]+:)?Envelope[\s>].*</\1?Envelope>', dane, re.S)
        try:
            koperta = ET.fromstring(m.group(0))
        except (AttributeError, ET.ParseError):
            return self.blad('s:Sender', 'a:BadRequest', 'The message is not a well-formed SOAP 1.2 envelope.')
        akcja = tekst(koperta, '{%s}Header/{%s}Action' % (SOAP, WSA))
        nazwa = akcja[len(AKCJA):] if akcja.startswith(AKCJA) else ''
        if nazwa not in METODY:
            return self.blad('s:Sender', 'a:ActionNotSupported', "The message with Action '%s' cannot be processed at the receiver, "
                             'due to a ContractFilter mismatch at the EndpointDispatcher.' % akcja)
        wynik = METODY[nazwa](koperta.find('{%s}Body' % SOAP), self.headers.get('sid', ''))
        self.koperta(AKCJA + nazwa + 'Response', '<%sResponse xmlns="%s"><%sResult>%s</%sResult></%sResponse>' % (nazwa, NS, nazwa, escape(wynik), nazwa, nazwa))

    def koperta(self, akcja, tresc, kod=200):
        env = ('<s:Envelope xmlns:s="%s" xmlns:a="%s"><s:Header><a:Action s:mustUnderstand="1">%s</a:Action></s:Header>'
               '<s:Body>%s</s:Body></s:Envelope>' % (SOAP, WSA, akcja, tresc))
        granica = 'uuid:%s+id=1' % uuid.uuid4()
        cialo = ('--%s\r\nContent-ID: <http://tempuri.org/0>\r\nContent-Transfer-Encoding: 8bit\r\n'
                 'Content-Type: application/xop+xml;charset=utf-8;type="application/soap+xml"\r\n\r\n%s\r\n--%s--\r\n' % (granica, env, granica))
        self.odpowiedz(kod, 'multipart/related; type="application/xop+xml";start="<http://tempuri.org/0>";boundary="%s";'
                       'start-info="application/soap+xml"' % granica, cialo.encode('utf-8'))

    def blad(self, kod, podkod, powod):
        self.koperta('http://www.w3.org/2005/08/addressing/soap/fault',
                     '<s:Fault><s:Code><s:Value>%s</s:Value><s:Subcode><s:Value>%s</s:Value></s:Subcode></s:Code>'
                     '<s:Reason><s:Text xml:lang="en-US">%s</s:Text></s:Reason></s:Fault>' % (kod, podkod, escape(powod)), 500)

    def odpowiedz(self, kod, typ, cialo):
        self.send_response(kod)
        self.send_header('Content-Type', typ)
        self.send_header('Content-Length', str(len(cialo)))
        self.end_headers()
        self.wfile.write(cialo)


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', 18084), Obsluga).serve_forever()
