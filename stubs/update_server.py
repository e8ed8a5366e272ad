#!/usr/bin/env python3
"""Stand-in for the sites update server (updates.example), which can't be had here.

Serves the files of one folder by their names, whatever host and path the request names,
so sites_version.txt and sites.db reach the service through the standard http_proxy setting.

    python3 stubs/update_server.py FOLDER PORT
"""
import functools
import http.server
import os
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        name = os.path.basename(urllib.parse.urlsplit(path).path)
        return os.path.join(self.directory, name)


if __name__ == "__main__":
    folder, port = sys.argv[1], int(sys.argv[2])
    handler = functools.partial(Handler, directory=os.path.abspath(folder))
    http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
