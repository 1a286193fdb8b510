#!/usr/bin/env bash
# Stands in for the public DNS names and the public certificates of the upload server
# (uploads.example) and the profile server (shop-profiles.example): maps both names to
# 127.0.0.1 in /etc/hosts, makes a local CA and one certificate for both names in
# stubs/build/https/, and trusts the CA for the system (update-ca-certificates) and for Mono
# (cert-sync). Run as root; running it again changes nothing that is already in place.
set -euo pipefail
cd "$(dirname "$0")"
[ "$(id -u)" -eq 0 ] || { echo "https-setup.sh: run as root" >&2; exit 1; }
names="uploads.example shop-profiles.example"
dir=build/https
mkdir -p "$dir"

for name in $names; do
  grep -Eq "^127\.0\.0\.1[[:space:]]+([^#]*[[:space:]])?$name([[:space:]]|$)" /etc/hosts \
    || echo "127.0.0.1 $name" >> /etc/hosts
done

if [ ! -s "$dir/ca.key" ] || [ ! -s "$dir/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout "$dir/ca.key" -out "$dir/ca.crt" \
    -subj "/CN=RoShopWatcher stand-in CA $(openssl rand -hex 4)" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  rm -f "$dir/server.crt"
fi
if [ ! -s "$dir/server.key" ] || [ ! -s "$dir/server.crt" ] \
    || ! openssl verify -CAfile "$dir/ca.crt" "$dir/server.crt" >/dev/null 2>&1 \
    || ! openssl x509 -in "$dir/server.crt" -noout -checkend 86400 >/dev/null; then
  openssl req -new -newkey rsa:2048 -nodes -keyout "$dir/server.key" -out "$dir/server.csr" \
    -subj "/CN=uploads.example" 2>/dev/null
  san=$(printf 'DNS:%s,' $names); san=${san%,}
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' \
    "$san" > "$dir/server.ext"
  openssl x509 -req -sha256 -days 825 -in "$dir/server.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" \
    -CAcreateserial -extfile "$dir/server.ext" -out "$dir/server.crt" 2>/dev/null
  rm -f "$dir/server.csr" "$dir/server.ext"
fi
chmod 600 "$dir/ca.key" "$dir/server.key"

# Named and titled after the CA itself, so that CAs made by other checkouts stay trusted too.
trusted=/usr/local/share/ca-certificates/roshopwatcher-standin-ca-$(openssl x509 -in "$dir/ca.crt" -noout -subject_hash).crt
if ! cmp -s "$dir/ca.crt" "$trusted"; then
  mkdir -p "$(dirname "$trusted")"
  cp "$dir/ca.crt" "$trusted"
  update-ca-certificates >/dev/null 2>&1
fi
# Mono's machine store, which every user's Mono reads (ca-certificates-mono's hook of
# update-ca-certificates runs the same; this covers a machine without that hook).
fingerprint=$(openssl x509 -in "$dir/ca.crt" -noout -fingerprint)
for stored in "/usr/share/.mono/new-certs/Trust/$(openssl x509 -in "$dir/ca.crt" -noout -subject_hash)".*; do
  [ -f "$stored" ] && [ "$(openssl x509 -in "$stored" -noout -fingerprint)" = "$fingerprint" ] && exit 0
done
cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
