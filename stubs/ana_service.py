#!/usr/bin/env python3
"""Stand-in for the national water agency's SOAP service (ANA): answers the DadoHidrologicoService
operation inserirMedicao over HTTP as src/ANAServiceProd.cs sends it. It refuses any user and password
but the ones it was started with; otherwise each value sent (nivel, chuva, vazao) counts as one
measurement inserted, and the entries with a value and a valid dataMedicao come back in
medicoesInseridas. Every request is printed, and GET answers the list of those received, as JSON."""
import argparse, json, re
import xml.etree.ElementTree as ET
from http.server import HTTPServer, BaseHTTPRequestHandler
from xml.sax.saxutils import escape

NS = "http://service.ana.gov.br/"
VALUES = ("nivel", "chuva", "vazao")

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8088)
parser.add_argument("--user", required=True)
parser.add_argument("--password", required=True)
args = parser.parse_args()
received = []


def children(element, name):
    return [child for child in element if child.tag.split("}")[-1] == name]


def text(element, name):
    found = children(element, name)
    return (found[0].text or "") if found else None


def insert(operation):
    stations = [{"codigoFlu": text(e, "codigoFlu"), "codigoPlu": text(e, "codigoPlu"),
                 "medicao": [{name: text(m, name) for name in ("dataMedicao",) + VALUES if text(m, name) is not None}
                             for m in children(e, "medicao")]}
                for e in operation.iter() if e.tag.split("}")[-1] == "estacaoTO"]
    request = {"usuario": text(operation, "usuario"), "senha": text(operation, "senha"), "estacao": stations}
    received.append(request)
    print(json.dumps(request), flush=True)
    if (request["usuario"], request["senha"]) != (args.user, args.password):
        return "<mensagem>Usuário ou senha inválidos</mensagem><quantidadeMedicaoInserida>0</quantidadeMedicaoInserida>"
    count, accepted = 0, []
    for station in stations:
        for medicao in station["medicao"]:
            values = [name for name in VALUES if name in medicao]
            if values and re.fullmatch(r"\d\d/\d\d/\d{4} \d\d:\d\d:\d\d", medicao.get("dataMedicao", "")):
                count += len(values)
                accepted.append("<medicao>" + "".join("<%s>%s</%s>" % (k, escape(medicao[k]), k)
                                                      for k in ("dataMedicao",) + tuple(values)) + "</medicao>")
    inserted = "<medicoesInseridas><codigoFlu>%s</codigoFlu>%s</medicoesInseridas>" % (
        escape(stations[0]["codigoFlu"] or "") if stations else "", "".join(accepted))
    return "<mensagem>%d medições inseridas</mensagem><quantidadeMedicaoInserida>%d</quantidadeMedicaoInserida>%s" % (
        count, count, inserted)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.reply(200, "application/json", json.dumps(received))

    def do_POST(self):
        body = ET.fromstring(self.rfile.read(int(self.headers["Content-Length"])))
        operation = next((e for e in body.iter() if e.tag.split("}")[-1] == "inserirMedicao"), None)
        if operation is None:
            fault = "<s:Fault><faultcode>s:Client</faultcode><faultstring>Operação desconhecida</faultstring></s:Fault>"
            return self.reply(500, "text/xml; charset=utf-8", envelope(fault))
        result = "<inserirMedicaoResponse xmlns=\"%s\"><return>%s</return></inserirMedicaoResponse>" % (NS, insert(operation))
        self.reply(200, "text/xml; charset=utf-8", envelope(result))

    def reply(self, status, content_type, text):
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def envelope(body):
    return "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>%s</s:Body></s:Envelope>" % body


print("Serviço ANA em 127.0.0.1:%d" % args.port, flush=True)
HTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
