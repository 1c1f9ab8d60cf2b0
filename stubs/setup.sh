#!/usr/bin/env bash
# Setup for the stand-ins (see README): installs CUPS with cups-pdf, Xvfb, GTK 3 and xmessage;
# starts cupsd and adds two cups-pdf queues (BoothPhotos, BoothStrips); maps the relay service's
# host names to 127.0.0.1; makes the relay stand-in's certificate and a CA bundle that trusts it;
# builds the relay stand-in. Run as root; it is safe to run again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run="$here/.run"
mkdir -p "$run"
need=()
for p in cups cups-client cups-bsd printer-driver-cups-pdf xvfb xauth libgtk-3-0 x11-utils fonts-dejavu-core iproute2 util-linux openssl curl ca-certificates; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
  /usr/sbin/cupsd
  for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi
for queue in BoothPhotos BoothStrips; do
  lpstat -v "$queue" >/dev/null 2>&1 || lpadmin -p "$queue" -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
done
grep -q "relay.example" /etc/hosts || echo "127.0.0.1 connect.example relay.example rename-service.example" >> /etc/hosts
if [ ! -f "$run/relay.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Stand-in relay CA" \
    -keyout "$run/ca.key" -out "$run/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=relay.example" -keyout "$run/relay.key" -out "$run/relay.csr" 2>/dev/null
  printf 'subjectAltName=DNS:connect.example,DNS:relay.example,DNS:rename-service.example\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > "$run/relay.ext"
  openssl x509 -req -in "$run/relay.csr" -CA "$run/ca.pem" -CAkey "$run/ca.key" -CAcreateserial -days 3650 \
    -extfile "$run/relay.ext" -out "$run/relay.pem" 2>/dev/null
fi
cat /etc/ssl/certs/ca-certificates.crt "$run/ca.pem" > "$run/ca-bundle.pem"
dotnet build "$here/RelayService" -c Release -o "$run/relay" -v q -nologo >/dev/null
