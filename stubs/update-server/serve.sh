#!/bin/sh
# Stand-in for the update site https://www.torsavel.example/ on this machine (run as root).
# It makes a certificate for www.torsavel.example from a CA of its own, trusts that CA in the
# system store (Debian's ca-certificates-mono passes it on to Mono), maps the host name to
# 127.0.0.1 in /etc/hosts and serves FOLDER over HTTPS on port 443 until stopped.
# FOLDER holds ndi-stabilizer/latest.json (from --write-update-manifest) and ndi-stabilizer/donate.txt.
# Undo: delete the www.torsavel.example line from /etc/hosts, then
#   rm /usr/local/share/ca-certificates/torsavel-test-ca.crt && update-ca-certificates --fresh
set -e
root=$(cd "${1:?usage: serve.sh FOLDER}" && pwd)
state=${UPDATE_SERVER_STATE:-/tmp/update-server}
mkdir -p "$state" && cd "$state"
if [ ! -f server.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Update test CA" -keyout ca.key -out ca.pem
    openssl req -newkey rsa:2048 -nodes -subj "/CN=www.torsavel.example" -keyout server.key -out server.csr
    echo "subjectAltName=DNS:www.torsavel.example" > san.ext
    openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 -extfile san.ext -out server.pem
fi
if ! cmp -s ca.pem /usr/local/share/ca-certificates/torsavel-test-ca.crt; then
    cp ca.pem /usr/local/share/ca-certificates/torsavel-test-ca.crt && update-ca-certificates
fi
grep -q " www.torsavel.example" /etc/hosts || echo "127.0.0.1 www.torsavel.example" >> /etc/hosts
cd "$root"
exec openssl s_server -quiet -WWW -accept 443 -cert "$state/server.pem" -key "$state/server.key"
