#!/usr/bin/env bash
# Puts a test CA named "ComSign Professionals CA" and a user certificate it issued, with its key,
# into the Mono certificate store under $XDG_CONFIG_HOME (default ~/.config). Leaves user.pem there.
set -euo pipefail
dir="${XDG_CONFIG_HOME:-$HOME/.config}"
mkdir -p "$dir" && cd "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=ComSign Professionals CA" -keyout ca.key -out ca.pem 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=GalroVio Test User" -keyout user.key -out user.csr 2>/dev/null
openssl x509 -req -days 30 -in user.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out user.pem 2>/dev/null
openssl pkcs12 -export -in user.pem -inkey user.key -out user.pfx -passout pass:test \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
cert-sync --user ca.pem >/dev/null
certmgr -add -c -p test My user.pfx >/dev/null
# certmgr writes the store "My"; Mono opens the current user's store as "MY".
mkdir -p .mono/certs/MY && mv .mono/certs/My/* .mono/certs/MY/ && rmdir .mono/certs/My
