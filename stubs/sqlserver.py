#!/usr/bin/python3
# Stand-in for SQL Server, not a real one: speaks just enough of the TDS wire protocol for the
# program's System.Data.SqlClient (no TLS, any credentials) and runs each SQL batch as it comes
# on PostgreSQL, reached through libpq's PG* environment settings.
# Usage: sqlserver.py PORT
import datetime, socketserver, struct, sys
import psycopg2

EPOCH = datetime.datetime(1900, 1, 1)
# PostgreSQL type OID -> TDS fixed-length type byte and value encoder
TYPES = {
    21: (0x34, lambda v: struct.pack('<h', v)),
    23: (0x38, lambda v: struct.pack('<i', v)),
    701: (0x3E, lambda v: struct.pack('<d', v)),
    1114: (0x3D, lambda v: struct.pack('<iI', (v - EPOCH).days,
                                       round(((v - EPOCH).seconds + v.microsecond / 1e6) * 300))),
}


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(status=0, rows=0):
    return b'\xfd' + struct.pack('<HHQ', status, 0xC1 if status & 0x10 else 0, rows)


def prelogin():
    options = [(0, bytes([11, 0, 0, 0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
    table, data = b'', b''
    for kind, value in options:
        table += struct.pack('>BHH', kind, 5 * len(options) + 1 + len(data), len(value))
        data += value
    return table + b'\xff' + data


def login():
    return (token(0xE3, b'\x01' + b_varchar('postgres') + b_varchar('postgres'))
            + token(0xAD, b'\x01\x74\x00\x00\x04' + b_varchar('sqlserver.py') + bytes(4))
            + done())


def batch(db, payload):
    sql = payload[struct.unpack('<I', payload[:4])[0]:].decode('utf-16le')
    try:
        with db.cursor() as cur:
            cur.execute(sql)
            if cur.description is None:
                return done()
            types = [TYPES[col.type_code] for col in cur.description]
            out = b'\x81' + struct.pack('<H', len(types))
            for col, (kind, _) in zip(cur.description, types):
                out += struct.pack('<IH', 0, 0) + bytes([kind]) + b_varchar(col.name)
            rows = cur.fetchall()
            for row in rows:
                out += b'\xd1' + b''.join(encode(v) for v, (_, encode) in zip(row, types))
            return out + done(0x10, len(rows))
    except (psycopg2.Error, KeyError) as e:
        message = str(e).strip() if isinstance(e, psycopg2.Error) else 'unsupported column type %s' % e
        body = (struct.pack('<iBB', 50000, 1, 16) + struct.pack('<H', len(message))
                + message.encode('utf-16le') + b_varchar('sqlserver.py') + b_varchar('') + struct.pack('<i', 1))
        return token(0xAA, body) + done(0x02)


class Connection(socketserver.StreamRequestHandler):
    def handle(self):
        db = None
        try:
            while True:
                kind, payload = self.receive()
                if kind is None:
                    return
                if kind == 0x12:
                    self.send(prelogin())
                elif kind == 0x10:
                    db = psycopg2.connect('')
                    db.autocommit = True
                    self.send(login())
                elif kind == 0x01:
                    self.send(batch(db, payload))
        finally:
            if db is not None:
                db.close()

    def receive(self):
        payload = b''
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return None, None
            kind, status, length = struct.unpack('>BBH', header[:4])
            payload += self.rfile.read(length - 8)
            if status & 1:
                return kind, payload

    def send(self, payload):
        size = 4096 - 8
        parts = [payload[i:i + size] for i in range(0, len(payload), size)]
        for i, part in enumerate(parts):
            last = 1 if i == len(parts) - 1 else 0
            self.wfile.write(struct.pack('>BBHHBB', 0x04, last, len(part) + 8, 0, (i + 1) % 256, 0) + part)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    Server(('127.0.0.1', int(sys.argv[1])), Connection).serve_forever()
