#!/usr/bin/env bash
# Test smart card: a SoftHSM2 token standing in for the lawyer's card (CNS), plus the
# test PKI the ministry-gateway stand-in uses. Makes, idempotently, under a state folder
# (default stubs/token/state/, git-ignored):
#   ca.key/ca.pem            test CA (issues every certificate below)
#   auth.*                   authentication certificate (EKU clientAuth), CN "CF/SURNAME NAME"
#   sign.*                   signing certificate (keyUsage nonRepudiation), same fiscal code
#   server.*                 the gateway's localhost certificate (SAN DNS:localhost, IP:127.0.0.1)
#   ufficio.*                office encryption certificate (keyEncipherment) that getCertificato returns;
#                            its private key stays here so tests can decrypt envelopes
#   client.pem               auth cert + key in one PEM, for curl/openssl tests of the gateway
#   softhsm2.conf, tokens/   the token store of its own (label "CNS TEST", user PIN, SO PIN)
#   env.sh                   exports SOFTHSM2_CONF, PCT_PKCS11_MODULE, PCT_PIN, PCT_CF, ...
# Usage: stubs/token/setup.sh [STATE_DIR]; then `. STATE_DIR/env.sh`.
set -euo pipefail

QUI="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
STATO="$(mkdir -p "${1:-$QUI/state}" && cd "${1:-$QUI/state}" && pwd)"
CF="${PCT_CF:-RSSMRA80A01H501U}"
COGNOME="${PCT_COGNOME:-ROSSI}"
NOME="${PCT_NOME:-MARIO}"
PIN="${PCT_PIN:-12345678}"
SO_PIN="${PCT_SO_PIN:-87654321}"
ETICHETTA="CNS TEST"
GIORNI=3650

MODULO="${PCT_PKCS11:-}"
if [ -z "$MODULO" ]; then
  for m in /usr/lib/softhsm/libsofthsm2.so /usr/lib/x86_64-linux-gnu/softhsm/libsofthsm2.so \
           $(dpkg -L softhsm2 libsofthsm2 2>/dev/null | grep 'libsofthsm2\.so$' || true); do
    [ -f "$m" ] && { MODULO="$m"; break; }
  done
fi
[ -n "$MODULO" ] && [ -f "$MODULO" ] || { echo "libsofthsm2.so non trovata (impostare PCT_PKCS11)" >&2; exit 1; }

cd "$STATO"
umask 077

# --------------------------------------------------------------- test CA
if [ ! -f ca.pem ]; then
  openssl genrsa -out ca.key 2048 2>/dev/null
  openssl req -x509 -new -key ca.key -sha256 -days $GIORNI -out ca.pem \
    -subj "/C=IT/O=PCT Test/CN=PCT Test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign"
  echo "CA di prova creata" >&2
fi

# emetti NOME CONFIG_DN ESTENSIONI: key + certificate signed by the test CA (skipped if present)
emetti() {
  local nome="$1" dn="$2" est="$3"
  [ -f "$nome.pem" ] && return 0
  openssl genrsa -out "$nome.key" 2048 2>/dev/null
  printf '[req]\nprompt=no\nutf8=yes\ndistinguished_name=dn\n[dn]\n%s\n' "$dn" > "$nome.req.cnf"
  printf '[est]\n%s\n' "$est" > "$nome.ext.cnf"
  openssl req -new -key "$nome.key" -config "$nome.req.cnf" -out "$nome.csr"
  openssl x509 -req -in "$nome.csr" -CA ca.pem -CAkey ca.key -CAcreateserial -sha256 \
    -days $GIORNI -extfile "$nome.ext.cnf" -extensions est -out "$nome.pem" 2>/dev/null
  openssl x509 -in "$nome.pem" -outform DER -out "$nome.der"
  openssl pkcs8 -topk8 -nocrypt -in "$nome.key" -outform DER -out "$nome.p8"
  rm -f "$nome.csr" "$nome.req.cnf" "$nome.ext.cnf"
  echo "certificato $nome creato" >&2
}

emetti auth "C=IT
O=Ordine degli Avvocati di Roma (test)
SN=$COGNOME
GN=$NOME
serialNumber=TINIT-$CF
CN=$CF/$COGNOME $NOME" \
"basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature
extendedKeyUsage=clientAuth
subjectKeyIdentifier=hash
authorityKeyIdentifier=keyid"

emetti sign "C=IT
O=Ordine degli Avvocati di Roma (test)
SN=$COGNOME
GN=$NOME
serialNumber=TINIT-$CF
dnQualifier=$(date +%Y)000001
CN=$COGNOME $NOME" \
"basicConstraints=CA:FALSE
keyUsage=critical,nonRepudiation
subjectKeyIdentifier=hash
authorityKeyIdentifier=keyid"

emetti server "C=IT
O=PCT Test
CN=localhost" \
"basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=DNS:localhost,IP:127.0.0.1"

emetti ufficio "C=IT
O=Ministero della Giustizia (test)
CN=Ufficio giudiziario di prova - cifratura" \
"basicConstraints=CA:FALSE
keyUsage=critical,keyEncipherment,dataEncipherment
subjectKeyIdentifier=hash
authorityKeyIdentifier=keyid"

[ -f client.pem ] || cat auth.pem auth.key > client.pem

# --------------------------------------------------------------- SoftHSM2 store
mkdir -p tokens
cat > softhsm2.conf <<CONF
directories.tokendir = $STATO/tokens
objectstore.backend = file
log.level = ERROR
slots.removable = false
CONF
export SOFTHSM2_CONF="$STATO/softhsm2.conf"

if ! softhsm2-util --show-slots 2>/dev/null | grep -q "Label:.*$ETICHETTA"; then
  softhsm2-util --init-token --free --label "$ETICHETTA" --so-pin "$SO_PIN" --pin "$PIN" >&2
  P11=(pkcs11-tool --module "$MODULO" --token-label "$ETICHETTA" --login --pin "$PIN")
  "${P11[@]}" --write-object auth.p8 --type privkey --id 01 --label "CNS autenticazione" >/dev/null
  "${P11[@]}" --write-object auth.der --type cert --id 01 --label "CNS autenticazione" >/dev/null
  "${P11[@]}" --write-object sign.p8 --type privkey --id 02 --label "Firma digitale" >/dev/null
  "${P11[@]}" --write-object sign.der --type cert --id 02 --label "Firma digitale" >/dev/null
  echo "token \"$ETICHETTA\" inizializzato (PIN $PIN, SO PIN $SO_PIN)" >&2
fi

cat > env.sh <<ENV
# made by stubs/token/setup.sh: the test smart card and PKI
export SOFTHSM2_CONF="$STATO/softhsm2.conf"
export PCT_PKCS11_MODULE="$MODULO"
export PCT_PIN="$PIN"
export PCT_CF="$CF"
export PCT_STATO="$STATO"
export PCT_CA="$STATO/ca.pem"
# the test CA that the program trusts for the gateway stand-in (stubs/gateway/run.sh)
export PCT_CA_AGGIUNTIVA="$STATO/ca.pem"
export PCT_GATEWAY_PORT="\${PCT_GATEWAY_PORT:-8443}"
ENV

cat env.sh
