#!/usr/bin/env bash
# Builds the stand-ins into stubs/bin and points this machine at them: the installer stand-in,
# unsigned and signed by two signers, wintrust.dll, a TLS certificate for the distribution host that Mono
# trusts, and that host mapped to 127.0.0.1. The tests start the distribution server stand-in.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -o bin/wintrust.dll wintrust.c
mcs -out:bin/installer.exe installer.cs
# Signed once by the expected signer and once by another, whose CN differs.
for signer in "signed:QuaneVio Limited" "other:Other Limited"; do
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -keyout bin/signing.key -out bin/signing.crt \
    -subj "/CN=${signer#*:}/O=QuaneVio Limited/C=IE/serialNumber=700489"
  rm -f "bin/installer.${signer%%:*}.exe"
  osslsigncode sign -certs bin/signing.crt -key bin/signing.key -in bin/installer.exe -out "bin/installer.${signer%%:*}.exe"
done
host=distribution.product.example
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -keyout bin/tls.key -out bin/tls.crt \
  -subj "/CN=$host" -addext "subjectAltName=DNS:$host"
# Mono's store names a certificate by its subject's hash: an earlier one of the same name goes first.
rm -f ~/.config/.mono/new-certs/Trust/"$(openssl x509 -noout -subject_hash -in bin/tls.crt)".0
cert-sync --user bin/tls.crt
grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
