#!/usr/bin/env bash
# Stand-in for the shop's release server (https://shop.example/downloads/shop-pc/), which can't be
# reached from here. Run as root: it makes a CA and a certificate for shop.example, trusts the CA
# (Debian's ca-certificates-mono syncs Mono's store), maps shop.example to this machine in
# /etc/hosts, writes an installer stand-in and a release envelope signed with signing-key.pem (the
# private half of src/Resources/UpdatePublicKey.xml), and serves them over HTTPS on port 443.
# Usage: serve.sh [VERSION]   (default 1.0.16)
set -euo pipefail
version=${1:-1.0.16}
key=$(cd "$(dirname "$0")" && pwd)/signing-key.pem
work=${RELEASE_SERVER_DIR:-/tmp/elreza-release-server}
site=$work/www/downloads/shop-pc
mkdir -p "$site/$version"
cd "$work"

if [ ! -f ca.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 30 -subj "/CN=shop.example stand-in CA" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=shop.example" 2>/dev/null
  printf 'subjectAltName=DNS:shop.example\n' > san.ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out server.pem -days 30 -extfile san.ext 2>/dev/null
fi
cp ca.pem /usr/local/share/ca-certificates/elreza-release-server.crt
update-ca-certificates >/dev/null 2>&1
grep -q '[[:space:]]shop\.example$' /etc/hosts || echo "127.0.0.1 shop.example" >> /etc/hosts

# The installer stand-in records the arguments it was started with beside itself.
installer=$site/$version/elreza-shop-setup.exe
{
  echo '#!/bin/sh'
  echo '# Installer stand-in for the release server stand-in.'
  echo 'echo "$*" >> "$(dirname "$0")/installer-arguments.txt"'
  for line in $(seq 160); do echo "# filler: a release installer is at least 10000 bytes long ($line)"; done
} > "$installer"
chmod +x "$installer"

size=$(stat -c %s "$installer")
sha=$(sha256sum "$installer" | cut -d' ' -f1)
printf '{"version":"%s","url":"https://shop.example/downloads/shop-pc/%s/elreza-shop-setup.exe","sha256":"%s","size":%s}' \
  "$version" "$version" "$sha" "$size" > payload.json
openssl dgst -sha256 -sign "$key" -out payload.sig payload.json
printf '{"payload":"%s","signature":"%s"}' "$(base64 -w0 payload.json)" "$(base64 -w0 payload.sig)" > "$site/release.json"

echo "serving release $version on https://shop.example/downloads/shop-pc/release.json"
exec python3 - "$work/www" <<'PY'
import functools, http.server, ssl, sys
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=sys.argv[1])
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain("server.pem", "server.key")
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
PY
