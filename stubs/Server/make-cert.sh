#!/usr/bin/env bash
# Makes the server stand-in's certificate (localhost and 127.0.0.1) in stubs/Server/cert/ and makes it
# trusted on this machine: in the system store and, through cert-sync, in Mono's store. Needs root.
# 127.0.0.1 is also listed as a DNS name, since Mono matches the host against DNS names only.
set -e
dir="$(cd "$(dirname "$0")" && pwd)/cert"
mkdir -p "$dir"
if [ ! -f "$dir/localhost.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -keyout "$dir/localhost.key" -out "$dir/localhost.pem" -days 365 \
        -subj /CN=localhost -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,DNS:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE"
fi
cp "$dir/localhost.pem" /usr/local/share/ca-certificates/agent-server-standin.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
