#!/usr/bin/env python3
"""Stand-in for the update site, for local runs and tests. Serves, from the folder given (default: sample/):
/launcher/manifest.json built from pack/ and config.json, the pack's files, /launcher/PriveRex.exe when
launcher/PriveRex.exe is there, /api/status from config.json, /api/news from news.json with its pictures,
and takes POST /api/feedback into feedback.jsonl. Usage: server.py [FOLDER] [PORT] (port 3000 by default)."""
import hashlib, http.server, json, os, sys, time

ROOT = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(__file__), "sample"))
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 3000


def digest(path):
    with open(path, "rb") as f:
        return {"sha256": hashlib.sha256(f.read()).hexdigest(), "size": os.path.getsize(path)}


class Site(http.server.BaseHTTPRequestHandler):
    def answer(self, code, body, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def config(self):
        with open(os.path.join(ROOT, "config.json"), encoding="utf-8") as f:
            return json.load(f)

    def manifest(self):
        config, pack = self.config(), os.path.join(ROOT, "pack")
        files = []
        for folder, _, names in os.walk(pack):
            for name in sorted(names):
                full = os.path.join(folder, name)
                path = os.path.relpath(full, pack).replace(os.sep, "/")
                flags = config.get("flags", {}).get(path, {})
                files.append({"path": path, **digest(full), "keepExisting": flags.get("keepExisting", False),
                              "mutable": flags.get("mutable", False)})
        exe = os.path.join(ROOT, "launcher", "PriveRex.exe")
        return {"baseUrl": f"http://{self.headers['Host']}/pack", "server": config["server"], "files": files,
                "launcher": digest(exe) if os.path.exists(exe) else None, "mods": config.get("mods", [])}

    def file(self, path):
        full = os.path.realpath(os.path.join(ROOT, path.lstrip("/")))
        if not full.startswith(ROOT + os.sep) or not os.path.isfile(full):
            return self.answer(404, {"error": "not found"})
        with open(full, "rb") as f:
            self.answer(200, f.read(), "application/octet-stream")

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/launcher/manifest.json":
            return self.answer(200, self.manifest())
        if path == "/api/status":
            config = self.config()
            return self.answer(200, {"online": config.get("online", True), "players": config.get("players", 0)})
        if path == "/api/news":
            path = "/news.json"
        self.file(path)

    def do_POST(self):
        if self.path != "/api/feedback":
            return self.answer(404, {"error": "not found"})
        feedback = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        if not str(feedback.get("text", "")).strip():
            return self.answer(400, {"error": "empty text"})
        with open(os.path.join(ROOT, "feedback.jsonl"), "a", encoding="utf-8") as f:
            f.write(json.dumps({**feedback, "received": int(time.time())}, ensure_ascii=False) + "\n")
        self.answer(200, {"ok": True})


if __name__ == "__main__":
    http.server.ThreadingHTTPServer(("localhost", PORT), Site).serve_forever()
