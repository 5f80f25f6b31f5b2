#!/usr/bin/env bash
# Sets up and starts the licensing-server stand-in (Program.cs beside this file) in the background:
# a self-signed certificate for both of ClientSettings' hosts, trusted by this machine (Wine reads
# its store), one /etc/hosts entry that points them at 127.0.0.1, then the server on 127.0.0.1:443.
# It stops a stand-in that it started before. "start.sh stop" only stops it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
cert=/usr/local/share/ca-certificates/licensing-stand-in.crt
key=/etc/ssl/private/licensing-stand-in.key
run="$here/bin"
pidfile="$run/server.pid"

if [ -f "$pidfile" ]; then
  pid=$(cat "$pidfile")
  kill "$pid" 2>/dev/null || true
  while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
  rm -f "$pidfile"
fi
[ "${1:-}" = stop ] && exit 0

if [ ! -f "$cert" ] || [ ! -f "$key" ]; then
  mkdir -p "$(dirname "$cert")" "$(dirname "$key")"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Licensing server stand-in" \
    -addext "subjectAltName=DNS:license.example,DNS:license-backup.example" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "extendedKeyUsage=serverAuth" \
    -keyout "$key" -out "$cert" 2>/dev/null
  update-ca-certificates >/dev/null 2>&1
fi
grep -qw "license-backup.example" /etc/hosts || echo "127.0.0.1 license.example license-backup.example" >> /etc/hosts

dotnet build "$here/LicenseServer.csproj" -c Release -o "$run" -nologo -v q >/dev/null
nohup dotnet "$run/LicenseServer.dll" "$cert" "$key" >"$run/server.log" 2>&1 </dev/null &
echo $! > "$pidfile"
for _ in $(seq 60); do
  if (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then exit 0; fi
  sleep 0.5
done
echo "The licensing stand-in did not answer; see $run/server.log" >&2
exit 1
