#!/usr/bin/env bash
# Makes the tests' SoftHSM tokens in DIR: DIR/softhsm2.conf names its own token folder, and
# DIR/home holds the test CA in .NET's user intermediate store, so the issuer rule sees it.
# Token one (user PIN 1111): RSA key and certificate (id 01) issued by the CA, the CA's
# certificate alone (id 0c), EC P-256 key and certificate (id 02).
# Token two (user PIN 2222): RSA key with CKA_ALWAYS_AUTHENTICATE and its certificate (id 03).
set -euo pipefail
dir=$(mkdir -p "$1" && cd "$1" && pwd)
module=/usr/lib/softhsm/libsofthsm2.so
cd "$dir"
rm -rf tokens home && mkdir -p tokens home/.dotnet/corefx/cryptography/x509stores/ca
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir" > softhsm2.conf
export SOFTHSM2_CONF=$dir/softhsm2.conf

openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 30 -subj "/CN=Test CA" 2>/dev/null
openssl pkcs12 -export -nokeys -in ca.pem -out home/.dotnet/corefx/cryptography/x509stores/ca/ca.pfx -passout pass:
issue() { # name keyalg...: a PKCS#8 key name.key and its certificate name.der, issued by the CA
    local name=$1; shift
    openssl genpkey "$@" -out "$name.key" 2>/dev/null
    openssl req -new -key "$name.key" -subj "/CN=$name" -out "$name.csr"
    openssl x509 -req -in "$name.csr" -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 -outform DER -out "$name.der" 2>/dev/null
}
issue rsa -algorithm RSA -pkeyopt rsa_keygen_bits:2048
issue ec -algorithm EC -pkeyopt ec_paramgen_curve:P-256
issue auth -algorithm RSA -pkeyopt rsa_keygen_bits:2048
openssl x509 -in ca.pem -outform DER -out ca.der
openssl x509 -in rsa.der -inform DER -out rsa.pem

write() { # token pin file type id label [extra]
    pkcs11-tool --module $module --token-label "$1" --login --pin "$2" --write-object "$3" --type "$4" --id "$5" --label "$6" "${@:7}" >/dev/null
}
softhsm2-util --init-token --free --label "Token One" --so-pin 0000 --pin 1111 >/dev/null
softhsm2-util --import rsa.key --token "Token One" --pin 1111 --id 01 --label rsa >/dev/null
softhsm2-util --import ec.key --token "Token One" --pin 1111 --id 02 --label ec >/dev/null
write "Token One" 1111 rsa.der cert 01 rsa
write "Token One" 1111 ec.der cert 02 ec
write "Token One" 1111 ca.der cert 0c ca
softhsm2-util --init-token --free --label "Token Two" --so-pin 0000 --pin 2222 >/dev/null
openssl pkey -in auth.key -outform DER -out auth.key.der
write "Token Two" 2222 auth.key.der privkey 03 auth --always-auth
write "Token Two" 2222 auth.der cert 03 auth
