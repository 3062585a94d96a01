#!/usr/bin/env python3
"""Stand-in for the station's controller (a device: not rebuilt). A plain Modbus TCP server on
127.0.0.1:502, unit 1, holding a table of holding registers and coils. The level and rain floats are
put in registers 400-403 at start (high word first, the order IOMode 0 reads). Function code 3 is
answered from the table; what function codes 6 and 5 write is stored and printed."""
import argparse, socketserver, struct

parser = argparse.ArgumentParser()
parser.add_argument("--host", default="127.0.0.1")
parser.add_argument("--port", type=int, default=502)
parser.add_argument("--level", type=float, default=1.25)
parser.add_argument("--rain", type=float, default=3.5)
args = parser.parse_args()

registers = [0] * 65536
coils = [False] * 65536
registers[400:404] = struct.unpack(">4H", struct.pack(">2f", args.level, args.rain))


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            header = self.rfile.read(7)
            if len(header) < 7:
                return
            transaction, protocol, length, unit = struct.unpack(">HHHB", header)
            pdu = self.rfile.read(length - 1)
            function = pdu[0]
            if unit != 1:
                answer = bytes([function | 0x80, 0x0B])
            elif function == 3:
                start, count = struct.unpack(">HH", pdu[1:5])
                if not 1 <= count <= 125 or start + count > 65536:
                    answer = bytes([0x83, 0x02])
                else:
                    answer = bytes([3, 2 * count]) + struct.pack(">%dH" % count, *registers[start:start + count])
            elif function == 6:
                address, value = struct.unpack(">HH", pdu[1:5])
                registers[address] = value
                print("registrador %d <- %d" % (address, value), flush=True)
                answer = pdu[:5]
            elif function == 5:
                address, value = struct.unpack(">HH", pdu[1:5])
                coils[address] = value == 0xFF00
                print("bit %d <- %s" % (address, coils[address]), flush=True)
                answer = pdu[:5]
            else:
                answer = bytes([function | 0x80, 0x01])
            self.wfile.write(struct.pack(">HHHB", transaction, protocol, len(answer) + 1, unit) + answer)


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
with socketserver.ThreadingTCPServer((args.host, args.port), Handler) as server:
    print("Controlador Modbus em %s:%d, nivel %s, chuva %s" % (args.host, args.port, args.level, args.rain), flush=True)
    server.serve_forever()
