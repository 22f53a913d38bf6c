#!/bin/bash
# Stand-in for the USB token and its PKI. These machines have no token, and the certificates'
# CRLs, OCSP responders and time-stamp authorities can't be reached, so this script:
#  - makes a SoftHSM2 token (PIN 1234) holding a test PKI made fresh with openssl each time:
#    a CA; "Stand-in Signer" (digitalSignature, nonRepudiation); "Stand-in Encryptor"
#    (keyEncipherment, emailProtection); "Stand-in Revoked" (a signer the CA has revoked);
#    "Stand-in OCSP Signer" (names no CRL, only the OCSP responder). Each key pair sits under
#    its certificate's CKA_ID and CKA_LABEL; the CA certificate is on the token too.
#  - serves, on 127.0.0.1 (pki_http.py), the CA's CRL over HTTP and an RFC 3161 time-stamp
#    authority (answering through `openssl ts -reply`) on $PKI_PORT, and an OCSP responder
#    (answering through `openssl ocsp`) on $PKI_PORT+1; the certificates name these URLs.
#  - writes driver.txt in the cache folder, mapping the detected token (the ProxKey id that the
#    stand-in lsusb reports) to SoftHSM's library.
# Usage: pki.sh start DIR [CACHE_DIR]   (prints the SOFTHSM2_CONF line to export)
#        pki.sh serve DIR               (starts the HTTP and OCSP services again)
#        pki.sh stop DIR
set -e
CMD=$1
DIR=$(mkdir -p "$2" && cd "$2" && pwd)
CACHE=${3:-$HOME/Browser Signing Solution}
PORT=${PKI_PORT:-18480}
OCSP_PORT=$((PORT + 1))
LIB=/usr/lib/softhsm/libsofthsm2.so
PIN=1234
HERE=$(cd "$(dirname "$0")" && pwd)

serve() {
    stop
    python3 "$HERE/pki_http.py" 127.0.0.1 $PORT "$DIR/www" "$DIR/ca/ca.cnf" >"$DIR/http.log" 2>&1 &
    echo $! >"$DIR/http.pid"
    python3 "$HERE/pki_http.py" 127.0.0.1 $OCSP_PORT "$DIR/www" "$DIR/ca/ca.cnf" >"$DIR/ocsp.log" 2>&1 &
    echo $! >"$DIR/ocsp.pid"
    wait_port $PORT
    wait_port $OCSP_PORT
}

stop() {
    for p in "$DIR"/*.pid; do
        [ -f "$p" ] && kill "$(cat "$p")" 2>/dev/null || true
        rm -f "$p"
    done
}

wait_port() {
    for _ in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0
        sleep 0.1
    done
    echo "nothing listens on port $1" >&2
    return 1
}

case "$CMD" in
stop)
    stop
    exit 0
    ;;
serve)
    serve
    exit 0
    ;;
start) ;;
*)
    echo "usage: $0 start|serve|stop DIR [CACHE_DIR]" >&2
    exit 2
    ;;
esac

stop
rm -rf "$DIR/ca" "$DIR/tokens" "$DIR/www"
mkdir -p "$DIR/ca/newcerts" "$DIR/tokens" "$DIR/www"
cd "$DIR/ca"
touch index.txt
echo 1000 >serial
echo 01 >tsaserial
URL=http://127.0.0.1:$PORT

cat >ca.cnf <<EOF
[ca]
default_ca = standin
[standin]
dir = $DIR/ca
database = \$dir/index.txt
new_certs_dir = \$dir/newcerts
serial = \$dir/serial
certificate = \$dir/ca.crt
private_key = \$dir/ca.key
default_md = sha256
default_days = 365
default_crl_days = 30
policy = anything
unique_subject = no
[anything]
commonName = supplied
organizationName = optional
emailAddress = optional
[req]
distinguished_name = dn
prompt = no
[dn]
CN = Stand-in CA
[ca_ext]
basicConstraints = critical, CA:TRUE
keyUsage = critical, keyCertSign, cRLSign
subjectKeyIdentifier = hash
[sign]
keyUsage = critical, digitalSignature, nonRepudiation
crlDistributionPoints = URI:$URL/ca.crl
# The time-stamp URL: the access method that the served iTextSharp's CertificateUtil.GetTsaUrl reads.
authorityInfoAccess = OCSP;URI:http://127.0.0.1:$OCSP_PORT, 1.3.6.1.5.5.7.48.0.3;URI:$URL/tsa
[enc]
keyUsage = critical, keyEncipherment
extendedKeyUsage = emailProtection
crlDistributionPoints = URI:$URL/ca.crl
[ocsponly]
keyUsage = critical, digitalSignature, nonRepudiation
authorityInfoAccess = OCSP;URI:http://127.0.0.1:$OCSP_PORT
[tsa]
keyUsage = critical, digitalSignature
extendedKeyUsage = critical, timeStamping
[tsa_section]
default_tsa = standin_tsa
[standin_tsa]
serial = $DIR/ca/tsaserial
signer_cert = $DIR/ca/tsa.crt
certs = $DIR/ca/ca.crt
signer_key = $DIR/ca/tsa.key
signer_digest = sha256
default_policy = 1.2.3.4.1
digests = sha1, sha256, sha384, sha512
accuracy = secs:1
ess_cert_id_alg = sha1
EOF

openssl req -x509 -new -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 \
    -config ca.cnf -extensions ca_ext 2>/dev/null

issue() { # name subject extensions
    openssl req -new -newkey rsa:2048 -nodes -keyout "$1.key" -out "$1.csr" -subj "$2" 2>/dev/null
    openssl ca -batch -config ca.cnf -extensions "$3" -in "$1.csr" -out "$1.crt" -notext 2>/dev/null
}
issue signer "/CN=Stand-in Signer/O=Stand-in Org/emailAddress=signer@example.org" sign
issue encryptor "/CN=Stand-in Encryptor/O=Stand-in Org/emailAddress=signer@example.org" enc
issue revoked "/CN=Stand-in Revoked/O=Stand-in Org" sign
issue ocsponly "/CN=Stand-in OCSP Signer/O=Stand-in Org" ocsponly
issue tsa "/CN=Stand-in TSA" tsa
openssl ca -config ca.cnf -revoke revoked.crt 2>/dev/null
openssl ca -config ca.cnf -gencrl -out ca.crl.pem 2>/dev/null
openssl crl -in ca.crl.pem -outform DER -out "$DIR/www/ca.crl"

cat >"$DIR/softhsm2.conf" <<EOF
directories.tokendir = $DIR/tokens
objectstore.backend = file
log.level = ERROR
EOF
export SOFTHSM2_CONF=$DIR/softhsm2.conf
softhsm2-util --init-token --free --label "Stand-in Token" --pin $PIN --so-pin 5678 >/dev/null

id=1
for name in signer encryptor revoked ocsponly; do
    hex=$(printf '%02x' $id)
    openssl pkcs8 -topk8 -nocrypt -in $name.key -out $name.p8
    softhsm2-util --import $name.p8 --token "Stand-in Token" --label $name --id $hex --pin $PIN >/dev/null
    openssl x509 -in $name.crt -outform DER -out $name.der
    pkcs11-tool --module $LIB --token-label "Stand-in Token" --login --pin $PIN \
        --write-object $name.der --type cert --id $hex --label $name >/dev/null
    id=$((id + 1))
done
openssl x509 -in ca.crt -outform DER -out ca.der
pkcs11-tool --module $LIB --token-label "Stand-in Token" --login --pin $PIN \
    --write-object ca.der --type cert --id 99 --label ca >/dev/null

mkdir -p "$CACHE"
cat >"$CACHE/driver.txt" <<EOF
watchdata = "$LIB";
epass = "/usr/lib/libcastle_v2.so.1.0.0";
mtoken = "/opt/CryptoID/x64/lib/libcryptoid_pkcs11.so";
EOF

serve
echo "export SOFTHSM2_CONF=$DIR/softhsm2.conf"
