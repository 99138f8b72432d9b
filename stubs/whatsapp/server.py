#!/usr/bin/env python3
"""Stand-in for WhatsApp Web (https://web.whatsapp.com/) and for the bot's update server
(https://updates.example/bot/main/), which can't be had here. /etc/hosts maps both names to 127.0.0.1 and
this server answers on 443 with the certificate given; the tester's calls answer over plain HTTP on
127.0.0.1:8008. It keeps every conversation; nothing in it answers for the bot.

Tester's calls (POST unless said):
  /tester/vincular?ligado=1       link the phone (0 shows the QR code again)
  /tester/texto?de=5511987654321  the body (UTF-8) is a text from that customer to the shop
  /tester/imagem?de=5511987654321 the body is an image from that customer
  GET /tester/mensagens?numero=N  every message of that number, the bot's included, as JSON
  /tester/att?versao=4            serve att.ini with these keys changed
  /tester/reiniciar               forget every conversation and change, unlink the phone
"""
import base64, hashlib, json, os, secrets, ssl, struct, sys, threading, time, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlparse

AQUI = os.path.dirname(os.path.abspath(__file__))
ATUALIZACAO = os.path.join(AQUI, "..", "update")
trava = threading.Lock()
estado = {"versao": 1, "ligado": False, "chats": {}, "midia": {}, "att": {}}


def formata(n):
    r = n[4:]
    return f"+{n[:2]} {n[2:4]} {r[:-4]}-{r[-4:]}"


def png(largura, altura, cor):
    def bloco(tipo, dados):
        return struct.pack(">I", len(dados)) + tipo + dados + struct.pack(">I", zlib.crc32(tipo + dados))
    linhas = (b"\x00" + bytes(cor) * largura) * altura
    return (b"\x89PNG\r\n\x1a\n" + bloco(b"IHDR", struct.pack(">IIBBBBB", largura, altura, 8, 2, 0, 0, 0))
            + bloco(b"IDAT", zlib.compress(linhas)) + bloco(b"IEND", b""))


def nova_mensagem(numero, de_mim, texto=None, imagem=None, id_=None):
    """Adds a message to the chat of `numero`; returns it. Call with the lock held."""
    chat = estado["chats"].setdefault(numero, {"nao_lidas": 0, "mensagens": []})
    quem = "Loja" if de_mim else formata(numero)
    id_ = id_ or f"false_{numero}@c.us_{secrets.token_hex(8).upper()}"
    m = {"id": id_, "deMim": de_mim, "texto": texto or "", "imagem": imagem is not None,
         "rotulo": time.strftime("[%H:%M, %d/%m/%Y] ") + quem + ": ", "hora": time.time()}
    if imagem is not None:
        estado["midia"][id_] = imagem
    chat["mensagens"].append(m)
    if not de_mim:
        chat["nao_lidas"] += 1
    estado["versao"] += 1
    return m


class Servidor(BaseHTTPRequestHandler):
    def responder(self, corpo, tipo="application/json", codigo=200):
        if not isinstance(corpo, bytes):
            corpo = json.dumps(corpo).encode()
        self.send_response(codigo)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(corpo)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        self.wfile.write(corpo)

    def log_message(self, formato, *args):
        pass

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path in ("/", "/send"):
            with open(os.path.join(AQUI, "index.html"), "rb") as f:
                return self.responder(f.read(), "text/html; charset=utf-8")
        if url.path.startswith("/bot/main/"):
            nome = os.path.basename(url.path)
            caminho = os.path.join(ATUALIZACAO, nome)
            if not os.path.isfile(caminho):
                return self.responder(b"", "text/plain", 404)
            with open(caminho, "rb") as f:
                dados = f.read()
            if nome == "att.ini":
                linhas = [l.split("=")[0] + "=" + estado["att"][l.split("=")[0]] if l.split("=")[0] in estado["att"] else l
                          for l in dados.decode().splitlines()]
                dados = ("\n".join(linhas) + "\n").encode()
            return self.responder(dados, "application/octet-stream")
        if url.path == "/pp":
            url = urlparse(unquote(q.get("e", "")))
        if url.path.startswith("/foto/"):
            numero = os.path.basename(url.path).split(".")[0]
            return self.responder(png(64, 64, hashlib.md5(numero.encode()).digest()[:3]), "image/png")
        with trava:
            if url.path == "/api/estado":
                return self.responder({k: estado[k] for k in ("versao", "ligado", "chats")})
            if url.path.startswith("/media/"):
                return self.responder(estado["midia"].get(url.path[7:], b""), "image/png")
            if url.path == "/tester/mensagens":
                return self.responder(estado["chats"].get(q.get("numero", ""), {"mensagens": []})["mensagens"])
        self.responder(b"", "text/plain", 404)

    def do_POST(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        corpo = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        with trava:
            if url.path == "/api/lida":
                estado["chats"][json.loads(corpo)["phone"]]["nao_lidas"] = 0
                estado["versao"] += 1
            elif url.path == "/api/enviar":
                msg = json.loads(corpo)
                imagem = None
                if msg.get("imagem"):
                    imagem = base64.b64decode(msg["imagem"].split(",", 1)[1])
                m = nova_mensagem(msg["phone"], True, msg.get("texto"), imagem, msg["id"])
                return self.responder({"versao": estado["versao"], "rotulo": m["rotulo"]})
            elif url.path == "/tester/vincular":
                estado["ligado"] = q.get("ligado", "1") == "1"
                estado["versao"] += 1
            elif url.path == "/tester/texto":
                nova_mensagem(q["de"], False, texto=corpo.decode())
            elif url.path == "/tester/imagem":
                nova_mensagem(q["de"], False, imagem=corpo)
            elif url.path == "/tester/att":
                estado["att"].update(q)
            elif url.path == "/tester/reiniciar":
                estado.update(ligado=False, chats={}, midia={}, att={})
                estado["versao"] += 1
            else:
                return self.responder(b"", "text/plain", 404)
            return self.responder({"versao": estado["versao"]})


if __name__ == "__main__":
    certificado, chave = sys.argv[1], sys.argv[2]
    seguro = ThreadingHTTPServer(("127.0.0.1", 443), Servidor)
    contexto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    contexto.load_cert_chain(certificado, chave)
    seguro.socket = contexto.wrap_socket(seguro.socket, server_side=True)
    threading.Thread(target=seguro.serve_forever, daemon=True).start()
    ThreadingHTTPServer(("127.0.0.1", 8008), Servidor).serve_forever()
