#!/usr/bin/env python3
"""Stand-in for SQL Server, which these machines lack: a TDS listener on 127.0.0.1 that answers
PRELOGIN (no encryption), LOGIN7 and SQL batches, running each batch in a SQLite database file.
A batch is answered with DONE and its row count, or with ERROR and DONE (error bit) carrying
SQLite's message, which SqlClient raises as SqlException. Connect with Encrypt=false.
Usage: python3 tds_stub.py <port> <database file>"""
import socketserver, sqlite3, struct, sys

def tokens_packet(payload):
    return struct.pack(">BBHHBB", 0x04, 0x01, 8 + len(payload), 0, 1, 0) + payload

def b_varchar(text):
    return struct.pack("<B", len(text)) + text.encode("utf-16-le")

def done(status, rows=0):
    return struct.pack("<BHHQ", 0xFD, status, 0, rows)

def error(message):
    body = (struct.pack("<iBB", 50000, 1, 16) + struct.pack("<H", len(message)) + message.encode("utf-16-le")
            + b_varchar("tds_stub") + b_varchar("") + struct.pack("<i", 1))
    return struct.pack("<BH", 0xAA, len(body)) + body

class Handler(socketserver.BaseRequestHandler):
    def read_message(self):
        kind, data = None, b""
        while True:
            header = self.read_exactly(8)
            if header is None:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            data += self.read_exactly(length - 8)
            if status & 0x01:
                return kind, data

    def read_exactly(self, size):
        data = b""
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def handle(self):
        database = sqlite3.connect(self.server.database, isolation_level=None)
        while True:
            kind, data = self.read_message()
            if kind is None:
                break
            if kind == 0x12:  # PRELOGIN: version, and encryption not supported
                options = struct.pack(">BHH", 0x00, 11, 6) + struct.pack(">BHH", 0x01, 17, 1) + b"\xff"
                self.request.sendall(tokens_packet(options + bytes([15, 0, 0, 0, 0, 0]) + b"\x02"))
            elif kind == 0x10:  # LOGIN7: LOGINACK with TDS 7.4, then DONE
                body = b"\x01" + bytes([0x74, 0, 0, 4]) + b_varchar("tds_stub") + bytes([1, 0, 0, 0])
                self.request.sendall(tokens_packet(struct.pack("<BH", 0xAD, len(body)) + body + done(0)))
            elif kind == 0x01:  # SQL batch, after its ALL_HEADERS
                text = data[struct.unpack("<I", data[:4])[0]:].decode("utf-16-le")
                before = database.total_changes
                try:
                    database.executescript(text)
                    reply = done(0x10, database.total_changes - before)
                except sqlite3.Error as e:
                    reply = error(str(e)) + done(0x02)
                self.request.sendall(tokens_packet(reply))
            else:
                self.request.sendall(tokens_packet(done(0)))
        database.close()

class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True

if __name__ == "__main__":
    server = Server(("127.0.0.1", int(sys.argv[1])), Handler)
    server.database = sys.argv[2]
    print("SQL Server stand-in on 127.0.0.1:%s, database %s" % (sys.argv[1], sys.argv[2]), flush=True)
    server.serve_forever()
