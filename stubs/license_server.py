# Stand-in for the licence and update server that the client talks to (not ours, not to be had here).
# It always refuses the licence itself (verify and heartbeat answer 403), and serves the update,
# logout and telemetry endpoints for real from what it was started with and what it receives.
import argparse, base64, hashlib, io, json, os, random, zipfile
from http.server import HTTPServer, BaseHTTPRequestHandler

STD = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/"


def package_signature(sha, alphabet):
    h = 2166136261
    for b in (sha + "|" + alphabet + "|RM_PACKAGE_2026_7B9E").encode("utf-8"):
        h = (h + b * 16777619 + 97) & 0xFFFFFFFF
    return "%08x" % h


def zip_folder(folder):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for root, _, files in os.walk(folder):
            for name in sorted(files):
                path = os.path.join(root, name)
                z.write(path, os.path.relpath(path, folder).replace(os.sep, "/"))
    return buf.getvalue()


def make_handler(args):
    check, plugin_text, client_bytes = {}, "", b""
    if args.min_client_version:
        check["minClientVersion"] = args.min_client_version
    if args.client:
        client_bytes = open(args.client, "rb").read()
        check.update(clientVersion=args.client_version, clientSha256=hashlib.sha256(client_bytes).hexdigest())
    if args.addon:
        package = zip_folder(args.addon)
        alphabet = "".join(random.sample(STD, len(STD)))
        sha = hashlib.sha256(package).hexdigest()
        check.update(pluginSha256=sha, pluginSignature=package_signature(sha, alphabet), pluginAlphabet=alphabet, pluginPadding="~")
        plugin_text = base64.b64encode(package).decode("ascii").translate(str.maketrans(STD + "=", alphabet + "~"))

    class Handler(BaseHTTPRequestHandler):
        def answer(self, status, body, content_type="application/json; charset=utf-8"):
            if isinstance(body, str):
                body = body.encode("utf-8")
            elif not isinstance(body, bytes):
                body = json.dumps(body).encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def do_GET(self):
            if self.path == "/api/update/check":
                self.answer(200, check)
            elif self.path == "/api/update/plugin" and plugin_text:
                self.answer(200, plugin_text, "text/plain; charset=utf-8")
            elif self.path == "/api/update/client" and client_bytes:
                self.answer(200, client_bytes, "application/octet-stream")
            else:
                self.answer(404, {"error": "not_found"})

        def do_POST(self):
            payload = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
            if self.path in ("/api/license/verify", "/api/license/heartbeat"):
                self.answer(403, {"error": "cdkey_not_found" if self.path.endswith("verify") else "session_rejected"})
            elif self.path == "/api/license/logout":
                self.answer(200, {"sessionId": payload.get("sessionId", "")})
            elif self.path == "/api/telemetry/upload":
                events = payload.get("events", [])
                with open(args.telemetry, "a", encoding="utf-8") as f:
                    for event in events:
                        f.write(json.dumps(event, ensure_ascii=False) + "\n")
                self.answer(200, {"received": len(events)})
            else:
                self.answer(404, {"error": "not_found"})

    return Handler


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the licence and update server.")
    parser.add_argument("--port", type=int, required=True, help="port on 127.0.0.1; 0 takes a free one")
    parser.add_argument("--telemetry", required=True, help="file that receives one JSON line per uploaded event")
    parser.add_argument("--addon", help="addon folder served, zipped, as the plugin package")
    parser.add_argument("--client", help="client file served as the client update")
    parser.add_argument("--client-version", default="0.0.0", help="version announced for --client")
    parser.add_argument("--min-client-version", help="oldest client version announced for the plugin package")
    args = parser.parse_args()
    server = HTTPServer(("127.0.0.1", args.port), make_handler(args))
    print("listening on http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
