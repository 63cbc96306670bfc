#!/usr/bin/env bash
# The Business Central stand-in's HTTPS certificate: makes a self-signed certificate for localhost
# (and 127.0.0.1) in $FOREVER_BC_CERT_DIR or ~/.forever-bc unless it is there, and trusts it on this
# machine (run as root). Safe to run again.
set -euo pipefail
dir="${FOREVER_BC_CERT_DIR:-${HOME:-/root}/.forever-bc}"
anchor=/usr/local/share/ca-certificates/forever-bc-localhost.crt
if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
  apt-get update -qq && apt-get install -y -qq openssl ca-certificates >/dev/null
fi
mkdir -p "$dir"
if [ ! -s "$dir/localhost.crt" ] || [ ! -s "$dir/localhost.key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "extendedKeyUsage=serverAuth" \
    -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
fi
if ! cmp -s "$dir/localhost.crt" "$anchor"; then
  mkdir -p "$(dirname "$anchor")"
  cp "$dir/localhost.crt" "$anchor"
  update-ca-certificates >/dev/null
fi
echo "trusted $dir/localhost.crt"
