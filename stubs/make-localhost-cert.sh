#!/usr/bin/env bash
# Makes the HTTPS certificate of the JobTracker server stand-in (stubs/JobTrackerServer) and trusts it on this machine.
# A local CA signs a localhost certificate (SAN localhost, 127.0.0.1, ::1); both are written to
# stubs/JobTrackerServer/certs/ (gitignored; the keys are never committed) and the CA is added to the machine's
# trusted roots (/usr/local/share/ca-certificates + update-ca-certificates). Safe to run again: an existing,
# still valid certificate is kept and the CA is installed once. Run as root (or with sudo) on Debian/Ubuntu.
set -euo pipefail
dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/JobTrackerServer/certs"
anchor=/usr/local/share/ca-certificates/jobtracker-localhost-ca.crt
sudo=""; [ "$(id -u)" -eq 0 ] || sudo="sudo"

if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
  $sudo apt-get update -qq && DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq openssl ca-certificates >/dev/null
fi

mkdir -p "$dir"
if [ -s "$dir/ca.pem" ] && [ -s "$dir/localhost.pem" ] && [ -s "$dir/localhost-key.pem" ] \
   && openssl x509 -in "$dir/localhost.pem" -noout -checkend 2592000 >/dev/null \
   && openssl verify -CAfile "$dir/ca.pem" "$dir/localhost.pem" >/dev/null 2>&1; then
  echo "Keeping the certificate in $dir"
else
  tmp="$(mktemp -d)"; trap 'rm -rf "$tmp"' EXIT
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=JobTracker localhost CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$dir/ca-key.pem" -out "$dir/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$dir/localhost-key.pem" -out "$tmp/localhost.csr" 2>/dev/null
  cat > "$tmp/ext.cnf" <<'EXT'
basicConstraints=critical,CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1
EXT
  openssl x509 -req -in "$tmp/localhost.csr" -CA "$dir/ca.pem" -CAkey "$dir/ca-key.pem" -CAcreateserial \
    -days 825 -sha256 -extfile "$tmp/ext.cnf" -out "$dir/localhost.pem" 2>/dev/null
  rm -f "$dir/ca.srl"
  chmod 600 "$dir/ca-key.pem" "$dir/localhost-key.pem"
  echo "Made a new certificate in $dir"
fi

if ! cmp -s "$dir/ca.pem" "$anchor"; then
  $sudo install -m 644 "$dir/ca.pem" "$anchor"
  $sudo update-ca-certificates >/dev/null
  echo "Trusted the JobTracker localhost CA ($anchor)"
else
  echo "The JobTracker localhost CA is already trusted"
fi
