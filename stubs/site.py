#!/usr/bin/env python3
"""Stands in for the website's part that the app talks to, and for the page that asks it.

Not the real site: a small server for trying the app and for its tests. It keeps its sessions
in memory and checks what arrives. Python 3, standard library only.
    python3 stubs/site.py PORT      (port 0 picks a free one; the first line printed is the address)
"""
import json
import random
import re
import sys
import threading
from html import escape
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlsplit

CODE_LETTERS = "ABCDEFGHIJKLMNOPQRSTUVWXYZ23456789"
sessions = {}  # code -> {"state": "waiting" or "asked", "specs": the JSON last sent, or None}
lock = threading.Lock()


def valid_specs(body):
    """The page takes ramGB, vramGB and diskGB as numbers, and gpuName, when there is one, as a
    text without quotes or angle brackets."""
    try:
        specs = json.loads(body)
    except ValueError:
        return False
    if not isinstance(specs, dict) or set(specs) - {"gpuName"} != {"ramGB", "vramGB", "diskGB"}:
        return False
    numbers = all(type(specs[k]) in (int, float) for k in ("ramGB", "vramGB", "diskGB"))
    name = specs.get("gpuName", "")
    return numbers and isinstance(name, str) and not re.search(r'["<>]', name)


class Site(BaseHTTPRequestHandler):
    def answer(self, status, text="", kind="text/plain"):
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self):
        """The path's parts after /api/pc-app/, and the session its code names (or None)."""
        parts = urlsplit(self.path).path.strip("/").split("/")
        if parts[:2] != ["api", "pc-app"]:
            return None, None
        code = parts[3] if len(parts) > 3 and parts[2] == "sessions" else None
        return parts[2:], sessions.get(code)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/which-llm-can-my-pc-run":
            rows = "".join("<li>%s: %s</li>" % (escape(k), escape(v)) for k, v in parse_qsl(url.query))
            return self.answer(200, "<h1>Which LLM can my PC run?</h1><ul>%s</ul>" % rows, "text/html")
        with lock:
            parts, session = self.route()
            if session is None:
                return self.answer(404, "no such session")
            if len(parts) == 2:
                return self.answer(200, session["state"])
            if len(parts) == 3 and parts[2] == "specs":
                if session["specs"] is None:
                    return self.answer(204)
                return self.answer(200, session["specs"], "application/json")
        self.answer(404, "not found")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8").strip()
        with lock:
            parts, session = self.route()
            if parts == ["sessions"]:
                code = "".join(random.choice(CODE_LETTERS) for _ in range(6))
                sessions[code] = {"state": "waiting", "specs": None}
                return self.answer(200, code)
            if parts == ["check"]:
                # What "Check my PC" does: with no code it asks the only session that is waiting.
                waiting = [c for c, s in sessions.items() if s["state"] == "waiting"]
                code = body or (waiting[0] if len(waiting) == 1 else "")
                if code not in sessions:
                    return self.answer(404, "no such session")
                sessions[code]["state"] = "asked"
                return self.answer(200, code)
            if session is None:
                return self.answer(404, "no such session")
            if len(parts) == 3 and parts[2] == "specs":
                if not valid_specs(body):
                    return self.answer(400, "not the specs the page takes")
                session.update(state="waiting", specs=body)
                return self.answer(200, "ok")
        self.answer(404, "not found")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Site)
    print("http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
