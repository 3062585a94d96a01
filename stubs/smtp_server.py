#!/usr/bin/env python3
"""Stand-in for the mail server: a small SMTP server on 127.0.0.1:587 with STARTTLS (the certificate
and key given at start) and AUTH PLAIN, as EmailSender talks to it. Each message received is stored
as a .eml file in the given folder."""
import argparse, base64, os, socketserver, ssl, time

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=587)
parser.add_argument("--cert", required=True)
parser.add_argument("--key", required=True)
parser.add_argument("--maildir", required=True)
args = parser.parse_args()
context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.load_cert_chain(args.cert, args.key)


class Handler(socketserver.StreamRequestHandler):
    def send(self, line):
        self.wfile.write((line + "\r\n").encode())
        self.wfile.flush()

    def handle(self):
        tls = user = sender = None
        recipients = []
        self.send("220 localhost ESMTP")
        while True:
            line = self.rfile.readline().decode("utf-8", "replace").rstrip("\r\n")
            if not line:
                return
            verb, _, argument = line.partition(" ")
            verb = verb.upper()
            if verb in ("EHLO", "HELO"):
                self.send("250-localhost")
                self.send("250 AUTH PLAIN" if tls else "250 STARTTLS")
            elif verb == "STARTTLS" and not tls:
                self.send("220 Pronto para TLS")
                tls = context.wrap_socket(self.connection, server_side=True)
                self.rfile, self.wfile = tls.makefile("rb"), tls.makefile("wb")
            elif verb == "AUTH" and tls and argument.upper().startswith("PLAIN"):
                credentials = argument[5:].strip()
                if not credentials:
                    self.send("334 ")
                    credentials = self.rfile.readline().decode().strip()
                try:
                    _, user, password = base64.b64decode(credentials).decode().split("\0")
                    self.send("235 Autenticado")
                except ValueError:
                    self.send("501 Credenciais malformadas")
            elif verb == "MAIL":
                if user:
                    sender, recipients = argument, []
                    self.send("250 OK")
                else:
                    self.send("530 Autenticação necessária")
            elif verb == "RCPT" and sender:
                recipients.append(argument.partition(":")[2].strip(" <>"))
                self.send("250 OK")
            elif verb == "DATA" and recipients:
                self.send("354 Fim com .")
                lines = []
                while True:
                    data = self.rfile.readline()
                    if data in (b".\r\n", b".\n", b""):
                        break
                    lines.append(data[1:] if data.startswith(b".") else data)
                name = os.path.join(args.maildir, "%d-%s.eml" % (time.time_ns(), recipients[0]))
                with open(name, "wb") as f:
                    f.writelines(lines)
                print("mensagem de %s para %s em %s" % (user, ", ".join(recipients), name), flush=True)
                sender, recipients = None, []
                self.send("250 OK")
            elif verb == "RSET":
                sender, recipients = None, []
                self.send("250 OK")
            elif verb == "NOOP":
                self.send("250 OK")
            elif verb == "QUIT":
                self.send("221 Tchau")
                return
            else:
                self.send("502 Comando não aceito")


os.makedirs(args.maildir, exist_ok=True)
socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
with socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Handler) as server:
    print("Servidor SMTP em 127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()
