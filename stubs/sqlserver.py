#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server holding the Paka database (src/sql/baza.sql).

Listens on 127.0.0.1:14330 and speaks TDS 7.x without encryption, as the managed
System.Data.SqlClient does: PRELOGIN, LOGIN7, RPC sp_executesql for parameterised text and RPC by
name for the stored procedure. It answers only the statements the Paka code sends: the SELECT from
vRozliczenia by id, the SELECT from tEDEKLARACJE joined with tRozliczenia and tWERSJA_ROZLICZEN by
id, and the procedure spEDEKLARACJA (insert or update, @idout); anything else gets an error.
Result sets carry the column types of src/sql/baza.sql. Settlements (tRozliczenia) and version
rows (tWERSJA_ROZLICZEN) are loaded at start from the JSON data files given (default
stubs/baza.json); declarations (tEDEKLARACJE) live in memory while it runs.

Usage: python3 stubs/sqlserver.py [data.json ...]
"""
import datetime
import json
import os
import re
import socketserver
import struct
import sys
import threading

PORT = 14330
# Polish_CI_AS: LCID 0x0415 with ignore case, kana and width; varchar data is in code page 1250.
COLLATION = struct.pack('<IB', 0x00D00415, 0)
CODEPAGE = 'cp1250'
SERWER = 'PAKA-SQL'

blokada = threading.Lock()
wersje = {}        # tWERSJA_ROZLICZEN: id -> wiersz
rozliczenia = {}   # tRozliczenia: id -> wiersz
edeklaracje = {}   # tEDEKLARACJE: id -> wiersz
kolejne_id = [1]   # IDENTITY(1,1) of tEDEKLARACJE


class BladSql(Exception):
    def __init__(self, numer, tekst, proc=''):
        Exception.__init__(self, tekst)
        self.numer, self.tekst, self.proc = numer, tekst, proc


# --- column types as in src/sql/baza.sql -------------------------------------------------------

def INT():
    return ('int', 4)


def NVARCHAR(n=None):   # None: nvarchar(max)
    return ('nvarchar', n)


def VARCHAR(n):
    return ('varchar', n)


def CHAR(n):
    return ('char', n)


def typ_info(t):
    rodzaj, n = t
    if rodzaj == 'int':
        return b'\x26\x04'
    if rodzaj == 'nvarchar':
        return b'\xe7' + struct.pack('<H', 0xFFFF if n is None else 2 * n) + COLLATION
    return (b'\xa7' if rodzaj == 'varchar' else b'\xaf') + struct.pack('<H', n) + COLLATION


def wartosc(t, v):
    rodzaj, n = t
    if rodzaj == 'int':
        return b'\x00' if v is None else b'\x04' + struct.pack('<i', v)
    if rodzaj == 'nvarchar' and n is None:   # PLP
        if v is None:
            return struct.pack('<Q', 0xFFFFFFFFFFFFFFFF)
        d = v.encode('utf-16-le')
        return struct.pack('<Q', len(d)) + (struct.pack('<I', len(d)) + d if d else b'') + struct.pack('<I', 0)
    if v is None:
        return b'\xff\xff'
    if rodzaj == 'nvarchar':
        d = v.encode('utf-16-le')
    else:
        d = (v.ljust(n) if rodzaj == 'char' else v).encode(CODEPAGE, 'replace')
    return struct.pack('<H', len(d)) + d


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def us_varchar(s):
    return struct.pack('<H', len(s)) + s.encode('utf-16-le')


def done(token, status=0, cmd=0, wiersze=0):
    return struct.pack('<BHHQ', token, status, cmd, wiersze)


def blad(numer, tekst, proc='', klasa=16):
    body = struct.pack('<iBB', numer, 1, klasa) + us_varchar(tekst) + b_varchar(SERWER) + b_varchar(proc) + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(body)) + body


def wynik(kolumny, wiersze):
    out = b'\x81' + struct.pack('<H', len(kolumny))
    for nazwa, t in kolumny:
        out += struct.pack('<IH', 0, 0x0001) + typ_info(t) + b_varchar(nazwa)
    for w in wiersze:
        out += b'\xd1' + b''.join(wartosc(t, v) for (_, t), v in zip(kolumny, w))
    return out + done(0xFF, 0x0010, 0xC1, len(wiersze))


# --- reading RPC parameters --------------------------------------------------------------------

class Czytnik:
    def __init__(self, d):
        self.d, self.p = d, 0

    def bajty(self, n):
        b = self.d[self.p:self.p + n]
        if len(b) < n:
            raise ValueError('za krótki pakiet')
        self.p += n
        return b

    def u(self, fmt):
        return struct.unpack('<' + fmt, self.bajty(struct.calcsize('<' + fmt)))[0]

    def plp(self):
        dl = self.u('Q')
        if dl == 0xFFFFFFFFFFFFFFFF:
            return None
        d = b''
        while True:
            n = self.u('I')
            if n == 0:
                return d
            d += self.bajty(n)

    def parametr(self):
        nazwa = self.bajty(self.u('B') * 2).decode('utf-16-le')
        status = self.u('B')
        typ = self.u('B')
        if typ in (0x26, 0x68, 0x6D, 0x6E, 0x6F):       # INTN BITN FLTN MONEYN DATETIMN
            self.u('B')
            n = self.u('B')
            d = self.bajty(n)
            if n == 0:
                return nazwa, status, None
            if typ == 0x26:
                return nazwa, status, int.from_bytes(d, 'little', signed=True)
            if typ == 0x68:
                return nazwa, status, d != b'\x00'
            return nazwa, status, d
        if typ in (0x38, 0x34, 0x30, 0x7F):               # INT4 INT2 INT1 INT8
            n = {0x38: 4, 0x34: 2, 0x30: 1, 0x7F: 8}[typ]
            return nazwa, status, int.from_bytes(self.bajty(n), 'little', signed=typ != 0x30)
        if typ in (0xE7, 0xEF, 0xA7, 0xAF, 0xA5, 0xAD):   # (N)VARCHAR (N)CHAR VARBINARY BINARY
            maks = self.u('H')
            if typ not in (0xA5, 0xAD):
                self.bajty(5)
            if maks == 0xFFFF:
                d = self.plp()
            else:
                n = self.u('H')
                d = None if n == 0xFFFF else self.bajty(n)
        elif typ in (0x63, 0x23, 0x22):                   # NTEXT TEXT IMAGE
            self.u('I')
            if typ != 0x22:
                self.bajty(5)
            n = self.u('I')
            d = None if n == 0xFFFFFFFF else self.bajty(n)
        else:
            raise BladSql(8016, 'The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter %s: data type 0x%02X is unknown.' % (nazwa, typ))
        if d is not None and typ in (0xE7, 0xEF, 0x63):
            d = d.decode('utf-16-le')
        elif d is not None and typ in (0xA7, 0xAF, 0x23):
            d = d.decode(CODEPAGE, 'replace')
        return nazwa, status, d


# --- the statements the Paka code sends ----------------------------------------------------------

def normuj(sql):
    return ' '.join(sql.split()).lower()


ZAP_ROZLICZENIE = normuj("select nazwa, dane, id_edeklaracji from vRozliczenia where id=@id")
ZAP_EDEKLARACJA = normuj(
    "SELECT ed.sNazwa, convert(varchar,ed.dtUtworzenia,120), convert(varchar,ed.dtModyfikacji,120), "
    "ed.tDeklaracjaUtworzona, ed.tDeklaracjaWysylka, ed.iStatusNumer, ed.sStatusOpis, ed.sNumerReferencyjny, ed.tTrescUPO, "
    "ed.sStatusElfina, ed.cTrybRoboczy, ed.sXSLT, ed.sId_edekl, ed.sOkres, ed.sPodatnik, ed.sCharakter, ed.cPodpis_cyfrowy, wr.c_podpis_cyfrowy, ro.c_charakter "
    "FROM tEDEKLARACJE ed INNER JOIN tRozliczenia ro ON ed.id_rozliczenia = ro.id "
    "INNER JOIN tWERSJA_ROZLICZEN wr ON ro.id_wersji = wr.id where ed.id=@id")

# tEDEKLARACJE columns and their types, in the order of the SELECT above
KOLUMNY_ED = [('sNazwa', VARCHAR(100)), ('dtUtworzenia', VARCHAR(30)), ('dtModyfikacji', VARCHAR(30)),
              ('tDeklaracjaUtworzona', NVARCHAR()), ('tDeklaracjaWysylka', NVARCHAR()), ('iStatusNumer', INT()),
              ('sStatusOpis', NVARCHAR(1000)), ('sNumerReferencyjny', VARCHAR(100)), ('tTrescUPO', NVARCHAR()),
              ('sStatusElfina', NVARCHAR(30)), ('cTrybRoboczy', CHAR(1)), ('sXSLT', VARCHAR(100)),
              ('sId_edekl', VARCHAR(50)), ('sOkres', NVARCHAR(100)), ('sPodatnik', NVARCHAR(250)),
              ('sCharakter', VARCHAR(20)), ('cPodpis_cyfrowy', CHAR(1))]

STATUSY = {'utworz': 'utworzona', 'podpisz': 'podpisana', 'autoryzuj': 'autoryzowana',
           'wyslij': 'przetwarzana', 'pobierz upo': 'złożona'}

PARAMETRY_SP = ['@id_rozliczenia', '@id_edeklaracji', '@sAkcja', '@tdane', '@sNazwa', '@sNumerReferencyjny',
                '@iStatusNumer', '@sStatusOpis', '@tTrescUPO', '@cTrybRoboczy', '@sXSLT', '@sId_edekl',
                '@sOkres', '@sPodatnik', '@sCharakter', '@cPodpis_cyfrowy', '@idout']


def na_int(v):
    """Implicit conversion of the nvarchar parameter in 'where id=@id' to int."""
    if v is None or isinstance(v, int):
        return v
    if not re.fullmatch(r'\s*[+-]?\d+\s*', v):
        raise BladSql(245, "Conversion failed when converting the nvarchar value '%s' to data type int." % v)
    return int(v)


def data120(d):
    return None if d is None else d.strftime('%Y-%m-%d %H:%M:%S')


def zapytanie(sql, parametry):
    n = normuj(sql)
    if n == ZAP_ROZLICZENIE:
        id = na_int(parametry.get('@id'))
        wiersze = []
        for r in sorted(rozliczenia.values(), key=lambda r: r['id']):
            if r['id'] == id:
                ids = sorted(e['id'] for e in edeklaracje.values() if e['id_rozliczenia'] == r['id'])
                wiersze += [(r['nazwa'], r['dane'], i) for i in ids or [None]]
        return wynik([('nazwa', NVARCHAR(250)), ('dane', NVARCHAR()), ('id_edeklaracji', INT())], wiersze)
    if n == ZAP_EDEKLARACJA:
        id = na_int(parametry.get('@id'))
        wiersze = []
        e = edeklaracje.get(id)
        ro = e and rozliczenia.get(e['id_rozliczenia'])
        wr = ro and wersje.get(ro['id_wersji'])
        if wr:
            w = [e[k] for k, _ in KOLUMNY_ED]
            w[1], w[2] = data120(w[1]), data120(w[2])
            wiersze.append(w + [wr['c_podpis_cyfrowy'], ro['c_charakter']])
        kolumny = [('' if k.startswith('dt') else k, t) for k, t in KOLUMNY_ED]
        return wynik(kolumny + [('c_podpis_cyfrowy', CHAR(1)), ('c_charakter', CHAR(1))], wiersze)
    raise BladSql(50000, 'The SQL Server stand-in does not handle this statement: ' + ' '.join(sql.split()))


def sp_edeklaracja(p):
    """Does what the procedure spEDEKLARACJA in src/sql/baza.sql does."""
    akcja = p['@sAkcja']
    utworz = (akcja or '').lower() == 'utworz'
    teraz = datetime.datetime.now().replace(microsecond=0)
    pola = {'sNazwa': p['@sNazwa'], 'iStatusNumer': p['@iStatusNumer'], 'sStatusOpis': p['@sStatusOpis'],
            'sNumerReferencyjny': p['@sNumerReferencyjny'], 'tTrescUPO': p['@tTrescUPO'],
            'sStatusElfina': STATUSY.get((akcja or '').lower()), 'cTrybRoboczy': p['@cTrybRoboczy'],
            'sXSLT': p['@sXSLT'], 'sId_edekl': p['@sId_edekl'], 'sOkres': p['@sOkres'],
            'sPodatnik': p['@sPodatnik'], 'sCharakter': p['@sCharakter'], 'cPodpis_cyfrowy': p['@cPodpis_cyfrowy']}
    id = p['@id_edeklaracji']
    if id is None:
        if p['@id_rozliczenia'] not in rozliczenia:
            raise BladSql(547, 'The INSERT statement conflicted with the FOREIGN KEY constraint "FK_tEDEKLARACJE_tRozliczenia". '
                          'The conflict occurred in database "Paka", table "dbo.tRozliczenia", column \'id\'.', 'spEDEKLARACJA')
        id = kolejne_id[0]
        kolejne_id[0] += 1
        pola.update(id=id, id_rozliczenia=p['@id_rozliczenia'], dtUtworzenia=teraz, dtModyfikacji=None,
                    tDeklaracjaUtworzona=p['@tdane'] if utworz else None,
                    tDeklaracjaWysylka=None if utworz else p['@tdane'])
        edeklaracje[id] = pola
    elif id in edeklaracje:
        pola['dtModyfikacji'] = teraz
        pola['tDeklaracjaUtworzona' if utworz else 'tDeklaracjaWysylka'] = p['@tdane']
        edeklaracje[id].update(pola)
    return id


def rpc(dane):
    c = Czytnik(dane)
    c.bajty(c.u('I') - 4)                      # ALL_HEADERS
    n = c.u('H')
    proc = ('#%d' % c.u('H')) if n == 0xFFFF else c.bajty(2 * n).decode('utf-16-le')
    c.u('H')                                   # OptionFlags
    parametry = []
    while c.p < len(dane) and dane[c.p] not in (0x80, 0xFF, 0xFE):
        parametry.append(c.parametr())
    if proc.lower() in ('#10', 'sp_executesql'):
        nazwane = {k.lower(): v for k, _, v in parametry[2:]}
        return zapytanie(parametry[0][2] or '', nazwane) + struct.pack('<Bi', 0x79, 0) + done(0xFE)
    if proc.lower() not in ('spedeklaracja', 'dbo.spedeklaracja'):
        raise BladSql(2812, "Could not find stored procedure '%s'." % proc)
    znane = {k.lower(): k for k in PARAMETRY_SP}
    p = {}
    for i, (k, s, v) in enumerate(parametry):
        if k.lower() not in znane:
            raise BladSql(8145, '%s is not a parameter for procedure spEDEKLARACJA.' % k, 'spEDEKLARACJA')
        p[znane[k.lower()]] = v
    for k in PARAMETRY_SP:
        if k not in p and k != '@idout':
            raise BladSql(201, "Procedure or function 'spEDEKLARACJA' expects parameter '%s', which was not supplied." % k, 'spEDEKLARACJA')
    id = sp_edeklaracja(p)
    out = struct.pack('<Bi', 0x79, 0)
    for i, (k, s, v) in enumerate(parametry):
        if s & 1 and k.lower() == '@idout':   # RETURNVALUE
            out += b'\xac' + struct.pack('<H', i) + b_varchar(k) + b'\x01' + struct.pack('<IH', 0, 0x0001) + typ_info(INT()) + wartosc(INT(), id)
    return out + done(0xFE)


# --- packets and connections -------------------------------------------------------------------

class Polaczenie(socketserver.BaseRequestHandler):
    rozmiar = 4096

    def czytaj(self):
        typ, dane = None, b''
        while True:
            nagl = self.dokladnie(8)
            if nagl is None:
                return None, None
            typ, status, dl = struct.unpack('>BBH', nagl[:4])
            dane += self.dokladnie(dl - 8) or b''
            if status & 1:
                return typ, dane

    def dokladnie(self, n):
        b = b''
        while len(b) < n:
            k = self.request.recv(n - len(b))
            if not k:
                return None
            b += k
        return b

    def wyslij(self, dane, typ=4):
        kawalek = self.rozmiar - 8
        czesci = [dane[i:i + kawalek] for i in range(0, len(dane), kawalek)] or [b'']
        for i, cz in enumerate(czesci):
            status = 1 if i == len(czesci) - 1 else 0
            self.request.sendall(struct.pack('>BBHHBB', typ, status, len(cz) + 8, 51, (i + 1) % 256, 0) + cz)

    def prelogin(self):
        opcje = [(0, bytes([15, 0, 0x07, 0xD0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
        naglowek, dane = b'', b''
        start = len(opcje) * 5 + 1
        for kod, wart in opcje:
            naglowek += struct.pack('>BHH', kod, start + len(dane), len(wart))
            dane += wart
        self.wyslij(naglowek + b'\xff' + dane)

    def login(self, dane):
        wersja, self.rozmiar = struct.unpack('<II', dane[4:12])
        ib, cch = struct.unpack('<HH', dane[68:72])
        baza = dane[ib:ib + 2 * cch].decode('utf-16-le') or 'Paka'
        env = lambda typ, nowa, stara: b'\xe3' + struct.pack('<H', len(nowa) + len(stara) + 1) + bytes([typ]) + nowa + stara
        ack = b'\x01' + struct.pack('>I', min(wersja, 0x74000004)) + b_varchar('Microsoft SQL Server') + bytes([15, 0, 0x07, 0xD0])
        self.wyslij(env(1, b_varchar(baza), b_varchar('master'))
                    + env(7, bytes([5]) + COLLATION, b'\x00')
                    + b'\xad' + struct.pack('<H', len(ack)) + ack
                    + env(4, b_varchar(str(self.rozmiar)), b_varchar(str(self.rozmiar)))
                    + done(0xFD))

    def handle(self):
        while True:
            typ, dane = self.czytaj()
            if typ is None:
                return
            if typ == 0x12:
                self.prelogin()
            elif typ == 0x10:
                self.login(dane)
            elif typ == 0x06:
                self.wyslij(done(0xFD, 0x0020))
            elif typ == 0x03:
                try:
                    with blokada:
                        self.wyslij(rpc(dane))
                except BladSql as e:
                    self.wyslij(blad(e.numer, e.tekst, e.proc) + done(0xFE, 0x0002))
            else:
                tekst = 'The SQL Server stand-in answers only RPC requests, not TDS message type 0x%02X.' % typ
                if typ == 0x01:
                    c = Czytnik(dane)
                    c.bajty(c.u('I') - 4)
                    tekst = 'The SQL Server stand-in does not handle this statement: ' + ' '.join(dane[c.p:].decode('utf-16-le', 'replace').split())
                self.wyslij(blad(50000, tekst) + done(0xFD, 0x0002))


def wczytaj(plik):
    with open(plik, encoding='utf-8') as f:
        d = json.load(f)
    for w in d.get('tWERSJA_ROZLICZEN', []):
        wersje[w['id']] = {'id': w['id'], 'c_podpis_cyfrowy': w.get('c_podpis_cyfrowy')}
    for r in d.get('tRozliczenia', []):
        dane = r.get('dane')
        if 'dane_plik' in r:
            with open(os.path.join(os.path.dirname(os.path.abspath(plik)), r['dane_plik']), encoding='utf-8') as f:
                dane = f.read()
        rozliczenia[r['id']] = {'id': r['id'], 'id_wersji': r['id_wersji'], 'nazwa': r['nazwa'], 'dane': dane,
                                'c_charakter': r.get('c_charakter')}


class Serwer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    for plik in sys.argv[1:] or [os.path.join(os.path.dirname(os.path.abspath(__file__)), 'baza.json')]:
        wczytaj(plik)
    with Serwer(('127.0.0.1', PORT), Polaczenie) as s:
        s.serve_forever()
