# Stand-in for the phone-wheel server (server\main.py) that the launcher starts with
# python\python.exe -u server\main.py --host H --port P. It keeps the pairing code, the phones
# that joined, kicked phones waiting for approval, and edits the game's controls file; it sends
# no input to a game (no vJoy/ViGEm device exists here).
import argparse, html, json, os, random, re, shutil, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

VERSION = "3.7.0"
BACKUP = ".ets2wheel.bak"
BINDS = {"steering": "joy.x", "aforward": "joy.y", "abackward": "joy.z"}

lock = threading.Lock()
state = {"code": "%06d" % random.randrange(1000000), "devices": [], "pending": [], "kicked": set(), "next": 1}


def game_dir():
    docs = os.path.expanduser("~")
    if os.name == "nt":
        docs = os.path.join(docs, "Documents")
    return os.path.join(docs, "Euro Truck Simulator 2")


def controls_files():
    root = os.path.join(game_dir(), "profiles")
    if not os.path.isdir(game_dir()):
        raise RuntimeError("没找到欧卡2 存档目录：" + game_dir())
    found = []
    if os.path.isdir(root):
        for p in sorted(os.listdir(root)):
            f = os.path.join(root, p, "controls.sii")
            if os.path.isfile(f):
                found.append(f)
    if not found:
        raise RuntimeError("存档里没有 profiles/*/controls.sii，先进一次游戏")
    return found


def configure():
    for f in controls_files():
        text = open(f, encoding="utf-8").read()
        new, n = re.subn(r'(config_lines\[\d+\]: "mix (\w+) )`[^`]*`',
                         lambda m: m.group(1) + "`" + BINDS[m.group(2)] + "`" if m.group(2) in BINDS else m.group(0), text)
        if not os.path.exists(f + BACKUP):
            shutil.copyfile(f, f + BACKUP)
        with open(f, "w", encoding="utf-8") as out:
            out.write(new)
    return {"ok": True}


def restore():
    done = 0
    for f in controls_files():
        if os.path.exists(f + BACKUP):
            shutil.move(f + BACKUP, f)
            done += 1
    if done == 0:
        raise RuntimeError("没有可还原的备份")
    return {"ok": True}


def configured():
    try:
        return all("`joy.x`" in open(f, encoding="utf-8").read() for f in controls_files())
    except (OSError, RuntimeError):
        return False


def vjoy_present():
    reg = os.environ.get("MONO_REGISTRY_PATH", "/etc/mono/registry")
    return os.path.isdir(os.path.join(reg, "LocalMachine", "system", "currentcontrolset", "services", "vjoy"))


def devices_body():
    now = time.time()
    return {"ok": True, "kickedCount": len(state["kicked"]),
            "devices": [{k: d[k] for k in ("cid", "name", "kind", "role", "peer", "since")} for d in state["devices"]],
            "pending": [dict(p, wait=int(now - p["at"])) for p in state["pending"]]}


def join(cid, name, kind, peer):
    with lock:
        for d in state["devices"]:
            if d["cid"] == cid:
                return "已连接"
        if cid in state["kicked"]:
            if not any(p["cid"] == cid for p in state["pending"]):
                state["pending"].append({"id": str(state["next"]), "cid": cid, "name": name, "kind": kind, "peer": peer, "at": time.time()})
                state["next"] += 1
            return "被踢出过，等电脑上同意"
        role = "spectator" if any(d["role"] == "driver" for d in state["devices"]) else "driver"
        state["devices"].append({"cid": cid, "name": name, "kind": kind, "role": role, "peer": peer, "since": time.strftime("%H:%M:%S")})
        print("[连接] %s（%s）加入，%s" % (name, peer, "驾驶员" if role == "driver" else "旁观"), flush=True)
        return "已连接，" + ("你是驾驶员" if role == "driver" else "旁观")


def kick(cid):
    with lock:
        gone = [d for d in state["devices"] if d["cid"] == cid]
        state["devices"] = [d for d in state["devices"] if d["cid"] != cid]
        if gone:
            state["kicked"].add(cid)
            if gone[0]["role"] == "driver" and state["devices"]:
                state["devices"][0]["role"] = "driver"
        return devices_body()


def approve(pid, allow):
    with lock:
        hit = [p for p in state["pending"] if p["id"] == pid]
        state["pending"] = [p for p in state["pending"] if p["id"] != pid]
        if hit and allow:
            state["kicked"].discard(hit[0]["cid"])
    if hit and allow:
        join(hit[0]["cid"], hit[0]["name"], hit[0]["kind"], hit[0]["peer"])
    with lock:
        return devices_body()


PAGE = """<!doctype html><meta charset="utf-8"><meta name="viewport" content="width=device-width">
<title>ETS2 手机方向盘</title><p>%s</p><form method="post" action="/join">
<p>配对码 <input name="code" inputmode="numeric"></p><p>名字 <input name="name"></p>
<input type="hidden" name="kind" value="android"><input type="hidden" name="cid" value="%s">
<button>连接</button></form>"""


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body, ctype="application/json; charset=utf-8"):
        data = (json.dumps(body, ensure_ascii=False) if isinstance(body, dict) else body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass

    def route(self, method):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        host = self.headers.get("Host", "127.0.0.1")
        if method == "GET" and url.path == "/api/info":
            pad = vjoy_present()
            with lock:
                clients = len(state["devices"])
            return self.send(200, {"padName": "vJoy 设备 1" if pad else "无虚拟手柄", "pad": "vjoy" if pad else "none",
                                   "clients": clients, "hz": 60 if clients else 0, "aOK": pad,
                                   "tip": "vJoy 已接管方向盘输入" if pad else "没有 vJoy，输入进不了游戏"})
        if method == "GET" and url.path == "/api/diag":
            hint = "游戏配置已指向手机方向盘" if configured() else "游戏配置还没改，点「一键配置欧卡2」"
            return self.send(200, {"hint": hint + "（欧卡2 未运行）", "connected": False})
        if method == "GET" and url.path == "/api/pair":
            return self.send(200, {"code": state["code"], "pairPage": "http://%s/pair" % host})
        if method == "GET" and url.path in ("/", "/pair"):
            return self.send(200, PAGE % ("输入电脑上显示的 6 位配对码", "%08x" % random.randrange(1 << 32)), "text/html; charset=utf-8")
        if method == "POST" and url.path == "/join":
            n = int(self.headers.get("Content-Length", "0"))
            f = {k: v[0] for k, v in parse_qs(self.rfile.read(n).decode("utf-8")).items()}
            if f.get("code") != state["code"]:
                return self.send(403, PAGE % ("配对码不对", html.escape(f.get("cid", ""))), "text/html; charset=utf-8")
            msg = join(f.get("cid", ""), f.get("name", "手机"), f.get("kind", ""), self.client_address[0])
            return self.send(200, PAGE % (msg, html.escape(f.get("cid", ""))), "text/html; charset=utf-8")
        if url.path == "/api/devices":
            with lock:
                return self.send(200, devices_body())
        if method == "POST" and url.path == "/api/devices/kick":
            return self.send(200, kick(q.get("cid", "")))
        if method == "POST" and url.path == "/api/devices/approve":
            return self.send(200, approve(q.get("id", ""), q.get("allow") == "1"))
        if url.path in ("/api/configure", "/api/restore"):
            try:
                return self.send(200, configure() if url.path == "/api/configure" else restore())
            except (OSError, RuntimeError) as ex:
                return self.send(200, {"ok": False, "error": str(ex)})
        self.send(404, {"ok": False, "error": "not found"})

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")


class Server(ThreadingHTTPServer):
    def handle_error(self, request, client_address):
        # A client that stopped waiting (the launcher's polls time out) has gone: nothing to report.
        if not isinstance(sys.exc_info()[1], ConnectionError):
            super().handle_error(request, client_address)


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--host", default="0.0.0.0")
    ap.add_argument("--port", type=int, default=8765)
    a = ap.parse_args()
    srv = Server((a.host, a.port), Handler)
    print("[服务] v%s 监听 %s:%d，配对码 %s" % (VERSION, a.host, a.port, state["code"]), flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    sys.exit(main())
