#!/usr/bin/env python3
"""Stand-in for the Ministry of Finance service "sprawdzanie statusu podmiotu w VAT"
(WeryfikacjaVAT, SOAP 1.1, namespace .../AP/WeryfikacjaVAT/2018/03/01): SprawdzNIP and
SprawdzNIPNaDzien answer WynikOperacji with Kod and Komunikat: C (czynny) or Z (zwolniony) from the
periods in vat_rejestr.csv that cover the date, N when none does, I for a NIP whose check digit is
wrong. Listens on 127.0.0.1:18085, path /.
Usage: python3 stubs/vat.py"""
import csv, datetime, os, re
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

NS = 'http://www.mf.gov.pl/uslugiBiznesowe/uslugiDomenowe/AP/WeryfikacjaVAT/2018/03/01'
AKCJA = NS + '/WeryfikacjaVAT/'
SOAP = 'http://schemas.xmlsoap.org/soap/envelope/'
KOMUNIKATY = {
    'C': 'Podmiot o podanym identyfikatorze podatkowym NIP jest zarejestrowany jako podatnik VAT czynny',
    'Z': 'Podmiot o podanym identyfikatorze podatkowym NIP jest zarejestrowany jako podatnik VAT zwolniony',
    'N': 'Podmiot o podanym identyfikatorze podatkowym NIP nie jest zarejestrowany jako podatnik VAT',
    'I': 'Błąd zapytania - Nieprawidłowy Numer Identyfikacji Podatkowej',
}

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'vat_rejestr.csv'), encoding='utf-8') as f:
    REJESTR = list(csv.DictReader(f, delimiter=';'))


def nip_poprawny(nip):
    if not re.fullmatch(r'\d{10}', nip):
        return False
    suma = sum(int(c) * w for c, w in zip(nip, (6, 5, 7, 2, 3, 4, 5, 6, 7))) % 11
    return suma == int(nip[9])


def status(nip, dzien):
    if not nip_poprawny(nip):
        return 'I'
    for w in REJESTR:
        if w['Nip'] == nip and w['Od'] <= dzien and (not w['Do'] or dzien <= w['Do']):
            return w['Kod']
    return 'N'


class Obsluga(BaseHTTPRequestHandler):
    def do_POST(self):
        dane = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8', 'replace')
        akcja = self.headers.get('SOAPAction', '').strip('"')
        try:
            cialo = ET.fromstring(dane).find('{%s}Body' % SOAP)
            nip = (cialo.findtext('{%s}NIP' % NS) or '').strip()
            if akcja == AKCJA + 'SprawdzNIP':
                dzien = datetime.date.today().isoformat()
            elif akcja == AKCJA + 'SprawdzNIPNaDzien':
                dzien = datetime.date.fromisoformat((cialo.findtext('{%s}Data' % NS) or '').strip()).isoformat()
            else:
                return self.blad('a:ActionNotSupported', 'http://schemas.microsoft.com/ws/2005/05/addressing/none', "The message with Action '%s' cannot be processed at the receiver, "
                                 'due to a ContractFilter mismatch at the EndpointDispatcher.' % akcja)
        except (ET.ParseError, AttributeError, ValueError) as e:
            return self.blad('a:DeserializationFailed', 'http://schemas.microsoft.com/net/2005/12/windowscommunicationfoundation/dispatcher', 'The formatter threw an exception while trying to deserialize the message: %s' % e)
        kod = status(nip, dzien)
        self.odpowiedz(200, '<s:Body xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">'
                       '<WynikOperacji xmlns="%s"><Kod>%s</Kod><Komunikat>%s</Komunikat></WynikOperacji></s:Body>' % (NS, kod, KOMUNIKATY[kod]))

    def blad(self, kod, ns, powod):
        self.odpowiedz(500, '<s:Body><s:Fault><faultcode xmlns:a="%s">%s</faultcode>'
                       '<faultstring xml:lang="en-US">%s</faultstring></s:Fault></s:Body>' % (ns, kod, escape(powod)))

    def odpowiedz(self, kod, tresc):
        cialo = ('<s:Envelope xmlns:s="%s">%s</s:Envelope>' % (SOAP, tresc)).encode('utf-8')
        self.send_response(kod)
        self.send_header('Content-Type', 'text/xml; charset=utf-8')
        self.send_header('Content-Length', str(len(cialo)))
        self.end_headers()
        self.wfile.write(cialo)


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', 18085), Obsluga).serve_forever()
