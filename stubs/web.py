#!/usr/bin/env python3
"""Stand-in for the web servers under .example that voice_rec calls, which can't be had here.

The program reaches it as its HTTP proxy (http_proxy=http://127.0.0.1:8888), so the code keeps
its addresses; https://files.example arrives as CONNECT and is served over TLS.
  webservice.example, webservice.cloud.example /service.asmx  WSDL (?WSDL) and SOAP 1.1 of
      getClientIp, Robot_messagedo, Robot_roomstate, App_SendMessage
  robot.example/Robot_wavlib.aspx        the phrase names of a voice library (robot_wavlib.txt)
  upload.example, files.example /Robot_wavlib.aspx   stores the posted file in wavlib/
  files.example/wavlib/NAME              a stored file
  tts.example/text2audio                 the text (tex) spoken by espeak-ng, as WAV
Data folder: accounts.txt ("cloudno password" lines), robot/CLOUDNO.txt (queued robot messages,
one a line, taken from the top), robot_wavlib.txt ("custno library name,name,..." lines),
wavlib/ (stored files); the calls of Robot_roomstate and App_SendMessage are appended to
roomstate.txt and pushes.txt.
Usage: web.py DATADIR [PORT] [CERT KEY]
"""
import html
import http.server
import json
import os
import re
import ssl
import subprocess
import sys
import tempfile
import threading
import urllib.parse
import xml.etree.ElementTree as ET

DATA = sys.argv[1]
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 8888
CERT = sys.argv[3:5]
NS = "http://tempuri.org/"
OPERATIONS = {
    "getClientIp": ["cloudno", "pass"],
    "Robot_messagedo": ["cloudno", "pass"],
    "Robot_roomstate": ["cloudno", "pass", "roomstate"],
    "App_SendMessage": ["cloudno", "ygh", "title", "descc", "ms"],
}
lock = threading.Lock()


def data_path(*parts):
    return os.path.join(DATA, *parts)


def read_lines(*parts):
    try:
        with open(data_path(*parts), encoding="utf-8") as f:
            return [line.rstrip("\r\n") for line in f if line.strip()]
    except FileNotFoundError:
        return []


def append(name, text):
    with lock, open(data_path(name), "a", encoding="utf-8") as f:
        f.write(text + "\n")


def account_ok(cloudno, password):
    return "%s %s" % (cloudno, password) in read_lines("accounts.txt")


def wsdl(host):
    elements, messages, ports, bindings = [], [], [], []
    for op, params in OPERATIONS.items():
        fields = "".join('<s:element minOccurs="0" maxOccurs="1" name="%s" type="s:string"/>' % p for p in params)
        elements.append('<s:element name="%s"><s:complexType><s:sequence>%s</s:sequence></s:complexType></s:element>'
                        '<s:element name="%sResponse"><s:complexType><s:sequence><s:element minOccurs="0" maxOccurs="1" '
                        'name="%sResult" type="s:string"/></s:sequence></s:complexType></s:element>' % (op, fields, op, op))
        messages.append('<wsdl:message name="%sSoapIn"><wsdl:part name="parameters" element="tns:%s"/></wsdl:message>'
                        '<wsdl:message name="%sSoapOut"><wsdl:part name="parameters" element="tns:%sResponse"/></wsdl:message>'
                        % (op, op, op, op))
        ports.append('<wsdl:operation name="%s"><wsdl:input message="tns:%sSoapIn"/><wsdl:output message="tns:%sSoapOut"/>'
                     '</wsdl:operation>' % (op, op, op))
        bindings.append('<wsdl:operation name="%s"><soap:operation soapAction="%s%s" style="document"/>'
                        '<wsdl:input><soap:body use="literal"/></wsdl:input><wsdl:output><soap:body use="literal"/>'
                        '</wsdl:output></wsdl:operation>' % (op, NS, op))
    return ('<?xml version="1.0" encoding="utf-8"?><wsdl:definitions xmlns:soap="http://schemas.xmlsoap.org/wsdl/soap/" '
            'xmlns:tns="%s" xmlns:s="http://www.w3.org/2001/XMLSchema" xmlns:wsdl="http://schemas.xmlsoap.org/wsdl/" '
            'targetNamespace="%s"><wsdl:types><s:schema elementFormDefault="qualified" targetNamespace="%s">%s</s:schema>'
            '</wsdl:types>%s<wsdl:portType name="ServiceSoap">%s</wsdl:portType><wsdl:binding name="ServiceSoap" '
            'type="tns:ServiceSoap"><soap:binding transport="http://schemas.xmlsoap.org/soap/http"/>%s</wsdl:binding>'
            '<wsdl:service name="Service"><wsdl:port name="ServiceSoap" binding="tns:ServiceSoap"><soap:address '
            'location="http://%s/service.asmx"/></wsdl:port></wsdl:service></wsdl:definitions>'
            % (NS, NS, NS, "".join(elements), "".join(messages), "".join(ports), "".join(bindings), host))


def soap_call(op, args, client_ip):
    cloudno = args.get("cloudno", "")
    if op == "App_SendMessage":
        append("pushes.txt", "\t".join(args.get(p, "") for p in OPERATIONS[op]))
        return "0成功推送"
    if not account_ok(cloudno, args.get("pass", "")):
        return "NO;云账户或密码错误"
    if op == "getClientIp":
        return "OK;" + client_ip
    if op == "Robot_roomstate":
        append("roomstate.txt", cloudno + "\t" + args.get("roomstate", ""))
        return "OK;"
    with lock:
        queued = read_lines("robot", cloudno + ".txt")
        if not queued:
            return "OK;"
        with open(data_path("robot", cloudno + ".txt"), "w", encoding="utf-8") as f:
            f.writelines(line + "\n" for line in queued[1:])
    return "OK;" + queued[0]


def speak(text):
    # Written to a file, espeak-ng puts the real sizes in the WAV header (on a pipe it cannot).
    with tempfile.NamedTemporaryFile(suffix=".wav") as wav:
        subprocess.run(["espeak-ng", "-v", "cmn", "-w", wav.name, "--", text], check=True)
        return wav.read()


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    scheme = "http"

    def reply(self, code, body, ctype="text/plain; charset=utf-8"):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def target(self):
        url = urllib.parse.urlsplit(self.path)
        host = (url.hostname or self.headers.get("Host", "").split(":")[0]).lower()
        return host, url.path, url.query

    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(*CERT)
        tls = context.wrap_socket(self.connection, server_side=True)
        TlsHandler(tls, self.client_address, self.server)
        self.close_connection = True

    def do_GET(self):
        host, path, query = self.target()
        if path.lower() == "/service.asmx" and query.lower() == "wsdl":
            return self.reply(200, wsdl(host), "text/xml; charset=utf-8")
        name = path.rsplit("/", 1)[-1]
        if host == "files.example" and path.startswith("/wavlib/") and os.path.isfile(data_path("wavlib", name)):
            with open(data_path("wavlib", name), "rb") as f:
                return self.reply(200, f.read(), "application/octet-stream")
        self.reply(404, "not found")

    def do_POST(self):
        host, path, _ = self.target()
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if path.lower() == "/service.asmx":
            call = ET.fromstring(body).find("{http://schemas.xmlsoap.org/soap/envelope/}Body")[0]
            op = call.tag.split("}")[-1]
            args = {child.tag.split("}")[-1]: child.text or "" for child in call}
            result = html.escape(soap_call(op, args, self.client_address[0]))
            return self.reply(200, '<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap='
                              '"http://schemas.xmlsoap.org/soap/envelope/"><soap:Body><%sResponse xmlns="%s"><%sResult>'
                              '%s</%sResult></%sResponse></soap:Body></soap:Envelope>' % (op, NS, op, result, op, op),
                              "text/xml; charset=utf-8")
        if host == "robot.example" and path == "/Robot_wavlib.aspx":
            asked = json.loads(body.decode("utf-8"))
            for line in read_lines("robot_wavlib.txt"):
                custno, library, names = line.split(" ", 2)
                if custno == asked.get("custno") and library == asked.get("wavlib"):
                    return self.reply(200, names)
            return self.reply(200, "")
        if host in ("upload.example", "files.example") and path == "/Robot_wavlib.aspx":
            # {"filename":"NAME","data":"RAW BYTES"}: the bytes are not escaped, so they are cut out.
            found = re.match(rb'\s*\{\s*"filename"\s*:\s*"([^"]*)"\s*,\s*"data"\s*:\s*"', body)
            if not found or not body.endswith(b'"}'):
                return self.reply(400, "bad upload")
            name = os.path.basename(found.group(1).decode("utf-8"))
            with open(data_path("wavlib", name), "wb") as f:
                f.write(body[found.end():-2])
            return self.reply(200, "OK")
        if host == "tts.example" and path == "/text2audio":
            text = urllib.parse.parse_qs(body.decode("utf-8")).get("tex", [""])[0]
            if not text:
                return self.reply(400, "no text")
            return self.reply(200, speak(text), "audio/wav")
        self.reply(404, "not found")

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.scheme, fmt % args))


class TlsHandler(Handler):
    scheme = "https"


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
