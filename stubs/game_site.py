#!/usr/bin/env python3
# A stand-in for the game site, which is the maker's server and can't be had here. It serves the
# files of a folder on 127.0.0.1 behind HTTP Basic logins read from a users file ("user:password",
# one a line); signup.html needs no login. It holds no signing key: latest.json.sig is served only
# if one lies in the folder.
# Usage: python3 stubs/game_site.py PORT FOLDER USERS
import base64, binascii, functools, sys
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

port, folder, users = int(sys.argv[1]), sys.argv[2], sys.argv[3]
with open(users) as f:
    logins = set(line for line in f.read().splitlines() if line)


class Site(SimpleHTTPRequestHandler):
    def do_GET(self):
        given = self.headers.get("Authorization", "")
        try:
            login = base64.b64decode(given[6:]).decode() if given.startswith("Basic ") else None
        except (binascii.Error, UnicodeDecodeError):
            login = None
        if self.path.split("?")[0] != "/signup.html" and login not in logins:
            self.send_response(401)
            self.send_header("WWW-Authenticate", 'Basic realm="site"')
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        super().do_GET()


ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Site, directory=folder)).serve_forever()
