#!/bin/sh
# Stand-in for the update server: serves latest.txt and the files beside it from a folder over
# HTTP on 127.0.0.1, with Python's own http.server. It has no signing key, so every manifest it
# serves is refused by the program's signature check.
# Usage: sh stubs/update-server.sh FOLDER [PORT]
exec python3 -m http.server "${2:-8448}" --bind 127.0.0.1 --directory "$1"
