"""Stand-in for Microsoft SQL Server: speaks enough TDS 7.4 for System.Data.SqlClient and hands the SQL to
SQLite. Database X is the file FOLDER/X.db, which must exist. Usage: python3 sqlserver.py FOLDER [PORT]"""
import os, re, socketserver, sqlite3, struct, sys

COLLATION = b'\x09\x04\xd0\x00\x34'


def bvarchar(s): return bytes([len(s)]) + s.encode('utf-16-le')
def usvarchar(s): return struct.pack('<H', len(s)) + s.encode('utf-16-le')
def done(token, status=0, count=0): return struct.pack('<BHHQ', token, status, 0, count)


def nvarchar(value):
    data = str(value).encode('utf-16-le')
    return b'\xff\xff' if value is None else struct.pack('<H', len(data)) + data


def envchange(kind, new, old=b'\x00'):
    body = bytes([kind]) + new + old
    return struct.pack('<BH', 0xE3, len(body)) + body


def error(number, message):
    body = struct.pack('<iBB', number, 1, 16) + usvarchar(message) + bvarchar('stub') + bvarchar('') + b'\0' * 4
    return struct.pack('<BH', 0xAA, len(body)) + body


class Handler(socketserver.BaseRequestHandler):
    def read(self):
        data = b''
        while True:
            head = self.recv(8)
            kind, status, length = head[0], head[1], struct.unpack('>H', head[2:4])[0]
            data += self.recv(length - 8)
            if status & 1: return kind, data

    def recv(self, n):
        buf = b''
        while len(buf) < n:
            part = self.request.recv(n - len(buf))
            if not part: raise EOFError
            buf += part
        return buf

    def send(self, kind, data):
        for i in range(0, max(len(data), 1), 4088):
            part = data[i:i + 4088]
            last = i + 4088 >= len(data)
            self.request.sendall(struct.pack('>BBHHBB', kind, last, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        try:
            while True: self.answer(*self.read())
        except (EOFError, OSError):
            pass

    def answer(self, kind, data):
        if kind == 0x12:
            options = [(0, b'\x0f\x00\x00\x00\x00\x00'), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
            head, body, at = b'', b'', 5 * len(options) + 1
            for token, value in options:
                head += struct.pack('>BHH', token, at + len(body), len(value))
                body += value
            self.send(4, head + b'\xff' + body)
        elif kind == 0x10:
            at, size = struct.unpack('<HH', data[68:72])
            name = data[at:at + 2 * size].decode('utf-16-le')
            path = os.path.join(self.server.folder, name + '.db')
            if not os.path.isfile(path):
                message = 'Cannot open database "%s" requested by the login. The login failed.' % name
                return self.send(4, error(4060, message) + done(0xFD, 2))
            self.db = sqlite3.connect(path, isolation_level=None)
            ack = b'\x01\x74\x00\x00\x04' + bvarchar('stub') + b'\x0f\x00\x00\x00'
            self.send(4, envchange(1, bvarchar(name)) + envchange(7, b'\x05' + COLLATION)
                      + envchange(4, bvarchar('4096'), bvarchar('4096'))
                      + struct.pack('<BH', 0xAD, len(ack)) + ack + done(0xFD))
        elif kind == 0x01:
            self.send(4, self.run(data[struct.unpack('<I', data[:4])[0]:].decode('utf-16-le'), {}, 0xFD))
        elif kind == 0x03:
            at = struct.unpack('<I', data[:4])[0] + 6
            values = []
            while at < len(data):
                name = data[at + 1:at + 1 + 2 * data[at]].decode('utf-16-le')
                at += 2 * data[at] + 2
                if data[at] != 0xE7: raise ValueError('only NVARCHAR parameters are served')
                length = struct.unpack('<H', data[at + 8:at + 10])[0]
                value = None if length == 0xFFFF else data[at + 10:at + 10 + length].decode('utf-16-le')
                values.append((name.lstrip('@'), value))
                at += 10 + (0 if length == 0xFFFF else length)
            reply = self.run(values[0][1], dict(values[2:]), 0xFF)
            self.send(4, reply + b'\x79\0\0\0\0' + done(0xFE))

    def run(self, sql, params, token):
        sql = re.sub(r'(?is)^(\s*SELECT\s+)TOP\s+(\d+)\s+(.*?);?\s*$', r'\1\3 LIMIT \2', sql)
        try:
            cursor = self.db.execute(sql, params)
            if cursor.description is None:
                return done(token, 0x10 if cursor.rowcount >= 0 else 0, max(cursor.rowcount, 0))
            reply = b'\x81' + struct.pack('<H', len(cursor.description))
            for column in cursor.description:
                reply += struct.pack('<IHBH', 0, 1, 0xE7, 8000) + COLLATION + bvarchar(column[0])
            rows = cursor.fetchall()
            for row in rows:
                reply += b'\xd1' + b''.join(nvarchar(value) for value in row)
            return reply + done(token, 0x10, len(rows))
        except sqlite3.Error as e:
            return error(50000, str(e)) + done(token, 2)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = daemon_threads = True


if __name__ == '__main__':
    server = Server(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 1433), Handler)
    server.folder = sys.argv[1]
    server.serve_forever()
