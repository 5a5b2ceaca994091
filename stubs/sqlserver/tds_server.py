#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, which does not run on these machines.

A TDS server on loopback for the program's two clients (Mono's System.Data.SqlClient and
Microsoft.Data.SqlClient). It knows one SQL login and keeps each database as the SQLite file
NAME.db in the data folder; SQLite does the SQL work. Only the T-SQL that the program sends and
SQLite lacks is translated: CREATE DATABASE, USE, master..sysdatabases and IDENTITY columns.

Usage: python3 tds_server.py PORT USER PASSWORD DATA_FOLDER   (PORT 0 takes a free port)
"""
import datetime
import os
import re
import socketserver
import sqlite3
import struct
import sys

SQL_BATCH, RPC, REPLY, ATTENTION, LOGIN7, PRELOGIN = 0x01, 0x03, 0x04, 0x06, 0x10, 0x12
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
INTN, BITN, FLTN, DATETIMN, NVARCHAR, BIGVARBINARY = 0x26, 0x68, 0x6D, 0x6F, 0xE7, 0xA5
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General_CI_AS
EPOCH = datetime.datetime(1900, 1, 1)
FIXED_TYPES = {0x30: 1, 0x34: 2, 0x38: 4, 0x7F: 8, 0x32: 1, 0x3E: 8, 0x3B: 4, 0x3D: 8}
SHORT_TEXT_TYPES = {0xE7: "utf-16-le", 0xEF: "utf-16-le", 0xA7: "cp1252", 0xAF: "cp1252", 0xA5: None, 0xAD: None}
LONG_TEXT_TYPES = {0x63: "utf-16-le", 0x23: "cp1252", 0x22: None}

sqlite3.register_adapter(datetime.datetime, lambda value: value.isoformat(" "))
sqlite3.register_converter("DATETIME", lambda text: datetime.datetime.fromisoformat(text.decode()))
sqlite3.register_converter("BIT", lambda text: int(text) != 0)


class SqlError(Exception):
    def __init__(self, number, message, severity=16):
        super().__init__(message)
        self.number, self.severity = number, severity


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def decode_number(kind, raw):
    if kind in (BITN, 0x32):
        return raw != b"\0"
    if kind in (FLTN, 0x3E, 0x3B):
        return struct.unpack("<f" if len(raw) == 4 else "<d", raw)[0]
    if kind in (DATETIMN, 0x3D):
        if len(raw) == 4:
            days, minutes = struct.unpack("<HH", raw)
            return EPOCH + datetime.timedelta(days=days, minutes=minutes)
        days, ticks = struct.unpack("<iI", raw)
        return EPOCH + datetime.timedelta(days=days, milliseconds=ticks * 10 / 3)
    return int.from_bytes(raw, "little", signed=len(raw) > 1)  # tinyint is unsigned


class Reader:
    """Reads the parameters of an RPC request."""

    def __init__(self, data, tds71):
        self.data, self.pos, self.tds71 = data, 0, tds71

    def take(self, count):
        self.pos += count
        return self.data[self.pos - count:self.pos]

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def text(self, chars):
        return self.take(2 * chars).decode("utf-16-le")

    def value(self):
        kind = self.unpack("B")
        if kind in FIXED_TYPES:
            return decode_number(kind, self.take(FIXED_TYPES[kind]))
        if kind in (INTN, BITN, FLTN, DATETIMN):
            self.take(1)
            size = self.unpack("B")
            return decode_number(kind, self.take(size)) if size else None
        if kind in SHORT_TEXT_TYPES:
            encoding, max_size = SHORT_TEXT_TYPES[kind], self.unpack("<H")
            if encoding and self.tds71:
                self.take(5)
            raw = self.plp() if max_size == 0xFFFF else self.sized("<H", 0xFFFF)
        elif kind in LONG_TEXT_TYPES:
            encoding = LONG_TEXT_TYPES[kind]
            self.take(4)
            if encoding and self.tds71:
                self.take(5)
            raw = self.sized("<I", 0xFFFFFFFF)
        else:
            raise SqlError(8016, f"The stand-in does not take parameters of TDS type 0x{kind:02X}.")
        return raw if raw is None or encoding is None else raw.decode(encoding)

    def sized(self, fmt, null):
        size = self.unpack(fmt)
        return None if size == null else self.take(size)

    def plp(self):
        if self.unpack("<Q") == 0xFFFFFFFFFFFFFFFF:
            return None
        chunks = []
        while True:
            size = self.unpack("<I")
            if size == 0:
                return b"".join(chunks)
            chunks.append(self.take(size))


class Session(socketserver.StreamRequestHandler):
    """One client connection: PRELOGIN, LOGIN7, then SQL batches and RPC requests."""

    def handle(self):
        self.connection, self.database = None, None
        message = self.read_message()
        if message and message[0] == PRELOGIN:
            self.send(self.prelogin_reply())
            message = self.read_message()
        if not message or message[0] != LOGIN7 or not self.login(message[2]):
            return
        while True:
            message = self.read_message()
            if message is None:
                break
            kind, status, data = message
            if status & 0x18:  # RESETCONNECTION: a reused pooled connection starts over
                self.use(self.login_database)
            if kind == ATTENTION:
                self.send(self.done(DONE, DONE_ATTN))
            elif kind == SQL_BATCH:
                self.send(self.run(self.skip_headers(data).decode("utf-16-le"), {}, DONE))
            elif kind == RPC:
                self.send(self.rpc(self.skip_headers(data)))
        if self.connection:
            self.connection.close()

    def read_message(self):
        data, first = b"", None
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return None
            kind, status, length = struct.unpack(">BBH", header[:4])
            first = first or (kind, status)
            data += self.rfile.read(length - 8)
            if status & 0x01:
                return first[0], first[1], data

    def send(self, payload):
        chunks = [payload[i:i + 4088] for i in range(0, len(payload), 4088)] or [b""]
        for number, chunk in enumerate(chunks, 1):
            last = 1 if number == len(chunks) else 0
            self.wfile.write(struct.pack(">BBHHBB", REPLY, last, len(chunk) + 8, 0, number % 256, 0) + chunk)

    @staticmethod
    def prelogin_reply():
        # VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off)
        options = [(0, bytes([9, 0, 0, 0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
        head, body = b"", b""
        for option, value in options:
            head += struct.pack(">BHH", option, 5 * len(options) + 1 + len(body), len(value))
            body += value
        return head + b"\xff" + body

    def login(self, data):
        self.version = struct.unpack("<I", data[4:8])[0]
        self.tds71, self.tds72 = self.version >= 0x71000000, self.version >= 0x72000000

        def field(index):
            offset, chars = struct.unpack("<HH", data[36 + 4 * index:40 + 4 * index])
            return data[offset:offset + 2 * chars]

        user = field(1).decode("utf-16-le")
        password = bytes(((b ^ 0xA5) & 0x0F) << 4 | (b ^ 0xA5) >> 4 for b in field(2)).decode("utf-16-le")
        self.login_database = field(8).decode("utf-16-le") or "master"
        try:
            if (user, password) != (self.server.user, self.server.password):
                raise SqlError(18456, f"Login failed for user '{user}'.", 14)
            if not os.path.exists(self.path(self.login_database)):
                raise SqlError(4060, f'Cannot open database "{self.login_database}" requested by the login. The login failed.', 11)
        except SqlError as error:
            self.send(self.error(error) + self.done(DONE, DONE_ERROR))
            return False
        reply = self.use(self.login_database)
        reply += token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
        ack = b"\x01" + struct.pack(">I", self.version) + b_varchar("SQL Server stand-in") + bytes([9, 0, 0, 0])
        self.send(reply + token(0xAD, ack) + self.done(DONE, 0))
        return True

    def path(self, database):
        return os.path.join(self.server.folder, database + ".db")

    def use(self, database):
        if not os.path.exists(self.path(database)):
            raise SqlError(911, f"Database '{database}' does not exist. Make sure that the name is entered correctly.")
        if self.connection:
            self.connection.close()
        self.connection = sqlite3.connect(self.path(database), timeout=30, isolation_level=None,
                                          detect_types=sqlite3.PARSE_DECLTYPES, check_same_thread=False)
        old, self.database = self.database or "", database
        return token(0xE3, b"\x01" + b_varchar(database) + b_varchar(old))

    def skip_headers(self, data):
        return data[struct.unpack("<I", data[:4])[0]:] if self.tds72 else data

    def rpc(self, data):
        reader = Reader(data, self.tds71)
        length = reader.unpack("<H")
        procedure = reader.unpack("<H") if length == 0xFFFF else reader.text(length)
        reader.take(2)
        values = []
        try:
            while reader.pos < len(data):
                name = reader.text(reader.unpack("B"))
                reader.take(1)
                values.append((name.lstrip("@"), reader.value()))
            if procedure not in (10, "sp_executesql") or not values:
                raise SqlError(2812, f"Could not find stored procedure '{procedure}'.")
        except SqlError as error:
            return self.error(error) + self.done(DONEPROC, DONE_ERROR)
        reply = self.run(values[0][1], dict(values[2:]), DONEINPROC)
        failed = reply[0] == 0xAA
        return reply + b"\x79" + struct.pack("<i", 1 if failed else 0) + self.done(DONEPROC, DONE_ERROR if failed else 0)

    def run(self, sql, parameters, done_kind):
        """Runs one statement and answers with its rows and its DONE token, or an ERROR token."""
        try:
            statement = sql.strip().rstrip(";").strip()
            name = re.fullmatch(r"(CREATE\s+DATABASE|USE)\s+(\[(?:[^\]]|\]\])+\]|\w+)", statement, re.I)
            if name:
                database = name.group(2)[1:-1].replace("]]", "]") if name.group(2)[0] == "[" else name.group(2)
                if name.group(1).upper() == "USE":
                    return self.use(database) + self.done(done_kind, 0)
                try:
                    open(self.path(database), "x").close()
                except FileExistsError:
                    raise SqlError(1801, f"Database '{database}' already exists. Choose a different database name.")
                return self.done(done_kind, 0)
            statement = re.sub(r"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", statement, flags=re.I)
            if re.search(r"master\.\.sysdatabases", statement, re.I):
                statement = re.sub(r"master\.\.sysdatabases", "temp.sysdatabases", statement, flags=re.I)
                self.list_databases()
            cursor = self.connection.execute(statement, parameters)
            if cursor.description is None:
                return self.done(done_kind, DONE_COUNT, cursor.rowcount) if cursor.rowcount >= 0 else self.done(done_kind, 0)
            rows = cursor.fetchall()
            return self.result(cursor.description, rows) + self.done(done_kind, DONE_COUNT, len(rows), 0xC1)
        except sqlite3.Error as error:
            return self.error(SqlError(50000, str(error))) + self.done(done_kind, DONE_ERROR)
        except SqlError as error:
            return self.error(error) + self.done(done_kind, DONE_ERROR)

    def list_databases(self):
        names = sorted((entry[:-3] for entry in os.listdir(self.server.folder) if entry.endswith(".db")),
                       key=lambda entry: (entry != "master", entry))
        self.connection.execute("CREATE TEMP TABLE IF NOT EXISTS sysdatabases (name NVARCHAR, dbid INT, crdate DATETIME)")
        self.connection.execute("DELETE FROM temp.sysdatabases")
        for dbid, name in enumerate(names, 1):
            created = datetime.datetime.fromtimestamp(os.path.getmtime(self.path(name)))
            self.connection.execute("INSERT INTO temp.sysdatabases VALUES (?, ?, ?)", (name, dbid, created))

    def result(self, description, rows):
        """COLMETADATA and ROW tokens, each column typed by the values it holds."""
        metadata, kinds = struct.pack("<H", len(description)), []
        for index, column in enumerate(description):
            values = [row[index] for row in rows if row[index] is not None]
            found = {type(value) for value in values}
            if found <= {bool} and found:
                kind, info = BITN, b"\x01"
            elif found <= {int} and found:
                kind, info = INTN, bytes([4 if all(-2**31 <= value < 2**31 for value in values) else 8])
            elif found <= {int, float} and found:
                kind, info = FLTN, b"\x08"
            elif found == {datetime.datetime}:
                kind, info = DATETIMN, b"\x08"
            elif found == {bytes}:
                kind, info = BIGVARBINARY, struct.pack("<H", 8000)
            else:
                kind, info = NVARCHAR, struct.pack("<H", 8000) + (COLLATION if self.tds71 else b"")
            kinds.append((kind, info))
            user_type = struct.pack("<I" if self.tds72 else "<H", 0)
            metadata += user_type + struct.pack("<H", 1) + bytes([kind]) + info + b_varchar(column[0])
        body = b"\x81" + metadata
        for row in rows:
            body += b"\xD1"
            for (kind, info), value in zip(kinds, row):
                body += self.encode(kind, info, value)
        return body

    @staticmethod
    def encode(kind, info, value):
        if kind in (NVARCHAR, BIGVARBINARY):
            if value is None:
                return b"\xff\xff"
            raw = value if kind == BIGVARBINARY else str(value).encode("utf-16-le")
            return struct.pack("<H", len(raw)) + raw
        if value is None:
            return b"\x00"
        if kind == BITN:
            return b"\x01" + bytes([1 if value else 0])
        if kind == INTN:
            return info + value.to_bytes(info[0], "little", signed=True)
        if kind == FLTN:
            return b"\x08" + struct.pack("<d", value)
        delta = value - EPOCH
        ticks = round((delta.seconds + delta.microseconds / 1e6) * 300)
        return b"\x08" + struct.pack("<iI", delta.days, ticks)

    def error(self, error):
        line = struct.pack("<i" if self.tds72 else "<H", 1)
        body = struct.pack("<iBB", error.number, 1, error.severity) + us_varchar(str(error))
        return token(0xAA, body + b_varchar("stand-in") + b_varchar("") + line)

    def done(self, kind, status, count=0, command=0):
        return struct.pack("<BHH", kind, status, command) + struct.pack("<Q" if self.tds72 else "<I", count)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    port, user, password, folder = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
    os.makedirs(folder, exist_ok=True)
    if not os.path.exists(os.path.join(folder, "master.db")):
        open(os.path.join(folder, "master.db"), "x").close()
    server = Server(("127.0.0.1", port), Session)
    server.user, server.password, server.folder = user, password, folder
    print(f"SQL Server stand-in listening on 127.0.0.1,{server.server_address[1]}", flush=True)
    server.serve_forever()
