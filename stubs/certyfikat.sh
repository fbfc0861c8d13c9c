#!/usr/bin/env bash
# Stand-in for a qualified signing certificate on its card: makes a CA ("Paka CA") and a signing
# certificate for JAN KOWALSKI issued by it, and installs them in Mono's certificate store for the
# current user (the CA in Trust, the certificate with its private key in My).
# Usage: stubs/certyfikat.sh [folder for the files]   (XDG_CONFIG_HOME chooses the store's folder)
set -euo pipefail
dir=${1:-$(mktemp -d)}
mkdir -p "$dir"
cd "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 \
  -subj "/C=PL/O=Paka/CN=Paka CA" -addext "basicConstraints=critical,CA:TRUE" \
  -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
# Mono loses the private key of a key whose private exponent or CRT values are shorter than the
# modulus (or its half) by a byte: such a key is made again.
pelny() {
  openssl rsa -in podpis.key -noout -text 2>/dev/null | awk '
    /^(privateExponent|exponent1|exponent2|coefficient):/ { f = $1; next }
    /^[a-zA-Z]/ { f = "" }
    f { gsub(/[ :]/, ""); h[f] = h[f] $0 }
    END { for (k in h) { sub(/^00/, "", h[k]); n[k] = length(h[k]) }
          exit !(n["privateExponent:"] == 512 && n["exponent1:"] == 256 && n["exponent2:"] == 256 && n["coefficient:"] == 256) }'
}
until [ -f podpis.key ] && pelny; do
  openssl req -newkey rsa:2048 -nodes -keyout podpis.key -out podpis.csr \
    -subj "/C=PL/CN=JAN KOWALSKI/serialNumber=PNOPL-80010112345" 2>/dev/null
done
printf "basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,nonRepudiation\n" > ext.cnf
openssl x509 -req -in podpis.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out podpis.crt \
  -days 730 -extfile ext.cnf 2>/dev/null
# Mono reads only PKCS#12 files made with the older algorithms.
openssl pkcs12 -export -in podpis.crt -inkey podpis.key -out podpis.p12 -passout pass:paka \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c Trust ca.crt >/dev/null
certmgr -add -c My podpis.crt >/dev/null
certmgr -importKey -c -p paka My podpis.p12 >/dev/null
echo "$dir"
