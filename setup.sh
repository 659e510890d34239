#!/usr/bin/env bash
# Installs what this machine lacks to build, run and test the three parts, and makes the local
# test CA that the HTTPS stand-ins use. Safe to run again.
set -euo pipefail
cd "$(dirname "$0")"
sudo=""; [ "$(id -u)" = 0 ] || sudo="sudo"

# Debian packages: GDI+ for System.Drawing, Mono for the updater, openssl for the test CA.
packages="libgdiplus mono-runtime libmono-system-web-extensions4.0-cil openssl ca-certificates python3"
missing=""; for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then $sudo apt-get update -q && $sudo apt-get install -y -q $missing; fi

# The AI engine: the codex CLI, pinned.
if [ "$(codex --version 2>/dev/null)" != "codex-cli 0.169.0" ]; then $sudo npm install -g @openai/codex@0.169.0; fi

# One local test CA, trusted by the system store, and a server certificate for this machine that
# every HTTPS stand-in in stubs/ serves. It lives outside the checkout so every checkout on the
# machine shares it.
tls="${GARSAZA_TEST_TLS:-$HOME/.garsaza-test-tls}"; mkdir -p "$tls"
if [ ! -f "$tls/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Garsaza local test CA" \
    -keyout "$tls/ca.key" -out "$tls/ca.crt" >/dev/null 2>&1
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$tls/server.key" -out "$tls/server.csr" >/dev/null 2>&1
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > "$tls/server.ext"
  openssl x509 -req -in "$tls/server.csr" -CA "$tls/ca.crt" -CAkey "$tls/ca.key" -CAcreateserial -days 3650 \
    -extfile "$tls/server.ext" -out "$tls/server.crt" >/dev/null 2>&1
fi
if ! cmp -s "$tls/ca.crt" /usr/local/share/ca-certificates/garsaza-local-test-ca.crt; then
  $sudo cp "$tls/ca.crt" /usr/local/share/ca-certificates/garsaza-local-test-ca.crt
  $sudo update-ca-certificates >/dev/null
fi
