#!/usr/bin/env bash
# Stand-in for the product's web servers (solvolin.example, app-studio.example): serves a folder of static
# files over HTTPS on this machine under those names, in the background. Idempotent.
# Usage: serve.sh FOLDER (restarts the server on that folder) | serve.sh stop
set -eu
pkill -f 'openssl s_server -WWW' || true
[ "$1" = stop ] && exit 0
dir=$(cd "$1" && pwd)
grep -q ' solvolin.example' /etc/hosts || echo '127.0.0.1 solvolin.example app-studio.example' >> /etc/hosts
crt=/usr/local/share/ca-certificates/solvolin-stand-in.crt
key=/etc/ssl/private/solvolin-stand-in.key
if [ ! -f "$crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=solvolin.example \
    -addext 'subjectAltName=DNS:solvolin.example,DNS:app-studio.example' -keyout "$key" -out "$crt" 2>/dev/null
  update-ca-certificates >/dev/null 2>&1  # ca-certificates-mono follows with cert-sync
fi
cd "$dir"
nohup openssl s_server -WWW -quiet -accept 443 -cert "$crt" -key "$key" >/dev/null 2>&1 &
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && exit 0; sleep 0.1; done
echo "serve.sh: the server did not start" >&2; exit 1
