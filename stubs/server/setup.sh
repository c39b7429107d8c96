#!/bin/bash
# Setup for the stand-in servers (stubs/server), run as root; safe to run again.
# Makes a local CA and a certificate for api.usbshare.example and dl.usbshare.example in
# stubs/server/certs (never committed), trusts the CA system-wide (update-ca-certificates;
# Debian's ca-certificates-mono then syncs Mono's store) and maps both names to 127.0.0.1.
# Each CA gets a name of its own: Mono keeps the first certificate it saw under a name.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p certs
if [ ! -f certs/server.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Soltadex stub CA $(date +%s%N)" \
    -keyout certs/ca.key -out certs/ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=api.usbshare.example" \
    -keyout certs/server.key -out certs/server.csr 2>/dev/null
  printf "subjectAltName=DNS:api.usbshare.example,DNS:dl.usbshare.example\nextendedKeyUsage=serverAuth\n" > certs/ext.cnf
  openssl x509 -req -in certs/server.csr -CA certs/ca.crt -CAkey certs/ca.key -CAcreateserial \
    -days 3650 -extfile certs/ext.cnf -out certs/server.crt 2>/dev/null
  # Mono reads only the older PKCS#12 ciphers.
  openssl pkcs12 -export -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey certs/server.key -in certs/server.crt -out certs/server.pfx
fi
if ! cmp -s certs/ca.crt /usr/local/share/ca-certificates/soltadex-stub-ca.crt; then
  cp certs/ca.crt /usr/local/share/ca-certificates/soltadex-stub-ca.crt
  update-ca-certificates >/dev/null
fi
grep -q "api.usbshare.example" /etc/hosts || echo "127.0.0.1 api.usbshare.example dl.usbshare.example" >> /etc/hosts
