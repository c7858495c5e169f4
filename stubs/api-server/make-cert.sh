#!/usr/bin/env bash
# Makes a local CA and a certificate for DNS:localhost in stubs/api-server/certs/, and has the
# system (and with ca-certificates-mono, Mono) trust the CA. Needs root; run once per machine.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/certs"
mkdir -p "$dir" && cd "$dir"
if [ ! -f localhost.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=MyVpnWindows test CA $(date +%s%N)" \
    -keyout ca.key -out ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout localhost.key -out localhost.csr 2>/dev/null
  printf 'basicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\nsubjectAltName=DNS:localhost\n' > ext.cnf
  openssl x509 -req -in localhost.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 \
    -extfile ext.cnf -out localhost.crt 2>/dev/null
fi
if ! cmp -s ca.crt /usr/local/share/ca-certificates/myvpnwindows-test-ca.crt; then
  cp ca.crt /usr/local/share/ca-certificates/myvpnwindows-test-ca.crt
  update-ca-certificates >/dev/null
fi
