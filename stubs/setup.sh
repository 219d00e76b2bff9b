# Sourced by start.sh and test.sh: sets up the stand-ins' run state in $STUB_STATE (default: the
# git-ignored .stub-state in the checkout). It builds the stand-in update server, and a stand-in
# Photoshop 24.1 in "$STUB_STATE/Photoshop 2023" with a Plug-ins folder; makes a CA and a
# certificate for plugin-host.example with openssl (once per state folder) and exports STUB_CERT,
# the server's .pfx; then exports HOME=$STUB_STATE/home, trusts the CA there with
# `cert-sync --user` and registers the stand-in Photoshop in Mono's registry under that HOME.
STUB_STATE=$(mkdir -p "${STUB_STATE:-.stub-state}" && cd "${STUB_STATE:-.stub-state}" && pwd)
export STUB_STATE
dotnet build stubs/UpdateServer/UpdateServer.csproj -nologo -v q -o "$STUB_STATE/server"
dotnet build stubs/Photoshop/Photoshop.csproj -nologo -v q -o "$STUB_STATE/Photoshop 2023"
mkdir -p "$STUB_STATE/Photoshop 2023/Plug-ins" "$STUB_STATE/home"
export STUB_CERT=$STUB_STATE/server.pfx
if [ ! -f "$STUB_CERT" ]; then
  (
    cd "$STUB_STATE"
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=Stand-in update server CA" -keyout ca.key -out ca.pem 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=plugin-host.example" -keyout server.key -out server.csr 2>/dev/null
    printf 'subjectAltName=DNS:plugin-host.example\nextendedKeyUsage=serverAuth\n' > server.ext
    openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 365 -extfile server.ext -out server.pem 2>/dev/null
    # Mono reads PKCS#12 only with these older algorithms.
    openssl pkcs12 -export -in server.pem -inkey server.key -out server.pfx -passout pass: \
      -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
  )
fi
export HOME=$STUB_STATE/home
cert-sync --user "$STUB_STATE/ca.pem" >/dev/null
mono "$STUB_STATE/Photoshop 2023/Photoshop.exe" --register 24.1
