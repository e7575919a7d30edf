#!/usr/bin/env python3
# Stand-in for the Microsoft Entra ID token endpoint (POST /<tenant>/oauth2/v2.0/token,
# resource-owner password grant). Local lab only: 127.0.0.1, data from entra_stand_in.json.
import argparse, json, os, secrets, signal, uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote

DATOS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "entra_stand_in.json")


class Manejador(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def responder(self, estado, cuerpo):
        datos = json.dumps(cuerpo).encode("utf-8")
        self.send_response(estado)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(datos)))
        self.end_headers()
        self.wfile.write(datos)

    def error(self, codigo, aadsts, texto):
        self.responder(400, {
            "error": codigo,
            "error_description": f"AADSTS{aadsts}: {texto}",
            "error_codes": [aadsts],
            "timestamp": datetime.now(timezone.utc).strftime("%Y-%m-%d %H:%M:%SZ"),
            "trace_id": str(uuid.uuid4()),
            "correlation_id": str(uuid.uuid4()),
        })

    def do_POST(self):
        partes = self.path.split("?")[0].strip("/").split("/")
        if len(partes) != 4 or partes[1:] != ["oauth2", "v2.0", "token"]:
            return self.responder(404, {"error": "not_found"})
        tenant = unquote(partes[0])
        largo = int(self.headers.get("Content-Length") or 0)
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(largo).decode("utf-8")).items()}
        with open(DATOS, encoding="utf-8") as f:
            usuarios = json.load(f)["tenants"].get(tenant.lower())
        if usuarios is None:
            return self.error("invalid_request", 90002,
                              f"Tenant '{tenant}' not found. Check to make sure you have the correct tenant ID.")
        if form.get("grant_type") != "password":
            return self.error("unsupported_grant_type", 70003,
                              "The app requested an unsupported grant type.")
        usuario = usuarios.get(form.get("username", "").lower())
        if usuario is None:
            return self.error("invalid_grant", 50034,
                              "The user account does not exist in the directory.")
        if form.get("password") != usuario["password"]:
            return self.error("invalid_grant", 50126,
                              "Error validating credentials due to invalid username or password.")
        if usuario.get("mfa"):
            return self.error("invalid_grant", 50076,
                              "Due to a configuration change made by your administrator, you must use multi-factor authentication.")
        self.responder(200, {
            "token_type": "Bearer",
            "scope": form.get("scope", "https://graph.microsoft.com/.default"),
            "expires_in": 3599,
            "ext_expires_in": 3599,
            "access_token": secrets.token_urlsafe(48),
        })

    def do_GET(self):
        self.responder(404, {"error": "not_found"})


def salir(*_):
    raise KeyboardInterrupt


if __name__ == "__main__":
    signal.signal(signal.SIGTERM, salir)
    signal.signal(signal.SIGINT, salir)
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=8650)
    puerto = p.parse_args().port
    servidor = ThreadingHTTPServer(("127.0.0.1", puerto), Manejador)
    print(f"listo http://127.0.0.1:{puerto}/", flush=True)
    try:
        servidor.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        servidor.server_close()
