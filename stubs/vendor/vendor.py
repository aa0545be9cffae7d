# Stand-in for the vendor's web services, served on 127.0.0.1: the update feed page (GET /, with
# the <!-- ETS2VER | x.y.z | page --> line the launcher reads) and the licence service
# (POST /api/license), which refuses every key.
import argparse, json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=8790)
ap.add_argument("--version", default="3.8.0")
args = ap.parse_args()


class Handler(BaseHTTPRequestHandler):
    def send(self, body, ctype):
        data = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        page = "http://127.0.0.1:%d/" % args.port
        self.send("<!doctype html><meta charset=\"utf-8\"><!-- ETS2VER | %s | %s -->\n<h1>ETS2 手机方向盘 v%s</h1>\n"
                  % (args.version, page, args.version), "text/html; charset=utf-8")

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length", "0")))
        self.send(json.dumps({"ok": False, "msg": "卡密无效或已被使用"}, ensure_ascii=False), "application/json; charset=utf-8")


ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
