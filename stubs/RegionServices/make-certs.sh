#!/usr/bin/env bash
# Stand-in helper: makes a throwaway client certificate with openssl and puts it where the
# therapy-plan clients look for it, and its public part where RegionServices checks signatures.
#   make-certs.sh <program dir> <working dir> <RegionServices dir> [<startup dir>]
# <program dir>: the folder of the running program (GenericUtils.ROOTFOLDER);
# <working dir>: the program's current directory (for the relative C:/MilleClient/... path);
# <startup dir>: Application.StartupPath, when it is not the program dir.
set -euo pipefail
prog="$1"; work="$2"; svc="$3"; startup="${4:-$1}"
tmp="$(mktemp -d)"
trap 'rm -rf "$tmp"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=RegionServices stand-in client" \
  -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
pfx() { # <file> <password>
  mkdir -p "$(dirname "$1")"
  openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 \
    -in "$tmp/cert.pem" -inkey "$tmp/key.pem" -out "$1" -passout "pass:$2"
}
pfx "$prog/client.certs.example.p12" "<CERTIFICATE_PASSWORD>"
pfx "$startup/Documenti/SSR_Cops/425Cert.pfx" "CERTIFICATE_PASSWORD_PLACEHOLDER"
pfx "$work/C:/MilleClient/Certificato/client-certificate-liguria/client202305.pfx" "<CERT_PASSWORD>"
mkdir -p "$svc"
cp "$tmp/cert.pem" "$svc/client-cert.pem"
