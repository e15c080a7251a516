#!/usr/bin/env python3
"""AdsPower stand-in: a small HTTP server for the part of AdsPower's Local API that the BrareVel
API calls. It replaces the AdsPower desktop program, which serves that API on 127.0.0.1:50325
and starts real browsers; this one starts none.

Endpoints (all GET, answers {"code": 0, "msg": ..., "data": ...}, code -1 on an error):
  /status                                   AdsPower is up
  /api/v1/user/list?page=&page_size=        profiles, read from the profiles file
  /api/v1/group/list?page=&page_size=       groups, read from the profiles file
  /api/v1/browser/start?user_id=            marks the profile's browser open
  /api/v1/browser/stop?user_id=             closes it
  /api/v1/browser/local-active              browsers open now

The profiles file is JSON: {"groups": [{"group_id", "group_name"}],
"profiles": [{"user_id", "name", "group_id"}]}. It is read again on every call, so edits show at
once. Open browsers are kept in memory only.

It serves profiles.sample.json beside this file on 127.0.0.1, port --port (50325).
"""

import argparse
import json
import os
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))


class AdsPowerState:
    def __init__(self, profiles_path):
        self.profiles_path = profiles_path
        self.lock = threading.Lock()
        self.open_browsers = set()

    def load(self):
        with open(self.profiles_path, encoding="utf-8") as f:
            doc = json.load(f)
        groups = {str(g["group_id"]): g.get("group_name", "") for g in doc.get("groups", [])}
        profiles = [
            {
                "user_id": p["user_id"],
                "name": p.get("name", ""),
                "group_name": groups.get(str(p.get("group_id", "0")), ""),
            }
            for p in doc.get("profiles", [])
        ]
        return groups, profiles


def page_of(items, query):
    page = max(1, int(query.get("page", ["1"])[0]))
    size = max(1, int(query.get("page_size", ["100"])[0]))
    return {"list": items[(page - 1) * size: page * size]}


def make_handler(state):
    class Handler(BaseHTTPRequestHandler):
        def answer(self, code, msg, data=None):
            body = {"code": code, "msg": msg}
            if data is not None:
                body["data"] = data
            raw = json.dumps(body).encode("utf-8")
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(raw)))
            self.end_headers()
            self.wfile.write(raw)

        def do_GET(self):
            url = urlparse(self.path)
            query = parse_qs(url.query)
            try:
                groups, profiles = state.load()
            except (OSError, ValueError, KeyError) as e:
                return self.answer(-1, f"cannot read profiles file: {e}")
            known = {p["user_id"] for p in profiles}
            user_id = query.get("user_id", [""])[0]

            if url.path == "/status":
                return self.answer(0, "success")
            if url.path == "/api/v1/user/list":
                return self.answer(0, "Success", page_of(profiles, query))
            if url.path == "/api/v1/group/list":
                items = [{"group_id": gid, "group_name": name} for gid, name in groups.items()]
                return self.answer(0, "Success", page_of(items, query))
            if url.path == "/api/v1/browser/start":
                if user_id not in known:
                    return self.answer(-1, "user_id is not exists")
                with state.lock:
                    state.open_browsers.add(user_id)
                return self.answer(0, "success")
            if url.path == "/api/v1/browser/stop":
                with state.lock:
                    if user_id not in state.open_browsers:
                        return self.answer(-1, "browser is not open")
                    state.open_browsers.remove(user_id)
                return self.answer(0, "success")
            if url.path == "/api/v1/browser/local-active":
                with state.lock:
                    items = [{"user_id": uid} for uid in state.open_browsers]
                return self.answer(0, "success", {"list": items})
            self.send_error(404)

        def log_message(self, fmt, *args):
            print(f"adspower-stub: {fmt % args}", flush=True)

    return Handler


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=50325)
    args = parser.parse_args()

    profiles_path = os.path.join(HERE, "profiles.sample.json")
    server = ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(AdsPowerState(profiles_path)))
    print(f"adspower-stub: serving {profiles_path} on http://127.0.0.1:{args.port}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
