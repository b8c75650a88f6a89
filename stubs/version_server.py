#!/usr/bin/env python3
"""Stand-in for the update server (the real one can't be had here).

Serves the VersionInfo JSON that VersionChecker reads, on 127.0.0.1 only, at any path.
Point the program at it with ALDALIA_VERSION_URL=http://127.0.0.1:PORT/version.json.

    python3 stubs/version_server.py --port 8765 --version 3.2.0 --note "新功能" --note "修复"
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, HTTPServer


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--port", type=int, default=8765, help="0 picks a free port (printed at start)")
    parser.add_argument("--version", required=True, help="the latest version offered, e.g. 3.2.0")
    parser.add_argument("--release-date", default="")
    parser.add_argument("--download-url", default="")
    parser.add_argument("--note", action="append", default=[], help="an update note; repeat for more")
    parser.add_argument("--force", action="store_true", help="ForceUpdate")
    parser.add_argument("--min-version", default="")
    args = parser.parse_args()

    body = json.dumps({
        "Version": args.version,
        "ReleaseDate": args.release_date,
        "DownloadUrl": args.download_url,
        "UpdateNotes": args.note,
        "ForceUpdate": args.force,
        "MinVersion": args.min_version,
    }, ensure_ascii=False).encode("utf-8")

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            self.send_response(200)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, format, *values):
            pass

    server = HTTPServer(("127.0.0.1", args.port), Handler)
    print(f"http://127.0.0.1:{server.server_port}/version.json", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
