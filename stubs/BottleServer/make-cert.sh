#!/usr/bin/env bash
# Stand-in: makes, once, the TLS certificate that the stand-in Bottle server (stubs/BottleServer)
# serves for 127.0.0.1 and localhost, and adds its signing authority to the machine's trusted store,
# so the client's plain HttpClient accepts the stand-in as it would the real service.
# Idempotent: when a valid certificate and its trusted authority are present, it does nothing.
# Files go to $BOTTLE_STAND_IN_CERT_DIR (default /var/lib/bottle-stand-in); needs root for the store.
set -euo pipefail

dir="${BOTTLE_STAND_IN_CERT_DIR:-/var/lib/bottle-stand-in}"
anchor=/usr/local/share/ca-certificates/bottle-stand-in-ca.crt

if [[ -s "$dir/server.crt" && -s "$dir/server.key" && -s "$dir/ca.crt" && -s "$anchor" ]] \
  && cmp -s "$dir/ca.crt" "$anchor" \
  && openssl verify -CAfile "$dir/ca.crt" "$dir/server.crt" >/dev/null 2>&1 \
  && openssl x509 -checkend 86400 -noout -in "$dir/server.crt" >/dev/null; then
  echo "stand-in certificate present: $dir/server.crt"
  exit 0
fi

mkdir -p "$dir"
chmod 700 "$dir"
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT

openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
  -keyout "$work/ca.key" -out "$work/ca.crt" -subj "/CN=Bottle stand-in local authority" \
  -addext "basicConstraints=critical,CA:TRUE,pathlen:0" \
  -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -sha256 \
  -keyout "$work/server.key" -out "$work/server.csr" -subj "/CN=localhost" 2>/dev/null
printf '%s\n' \
  "subjectAltName=IP:127.0.0.1,DNS:localhost" \
  "basicConstraints=critical,CA:FALSE" \
  "keyUsage=critical,digitalSignature,keyEncipherment" \
  "extendedKeyUsage=serverAuth" > "$work/server.ext"
openssl x509 -req -sha256 -days 825 -in "$work/server.csr" \
  -CA "$work/ca.crt" -CAkey "$work/ca.key" -CAcreateserial \
  -extfile "$work/server.ext" -out "$work/server.crt" 2>/dev/null

install -m 600 "$work/server.key" "$dir/server.key"
install -m 644 "$work/server.crt" "$dir/server.crt"
install -m 644 "$work/ca.crt" "$dir/ca.crt"
install -m 644 "$work/ca.crt" "$anchor"
update-ca-certificates >/dev/null 2>&1
echo "stand-in certificate made: $dir/server.crt (authority trusted: $anchor)"
