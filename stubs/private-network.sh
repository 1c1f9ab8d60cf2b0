#!/usr/bin/env bash
# Runs a command inside a new private network namespace: loopback up with a multicast route on
# it, the relay stand-in started there, stubs/bin first on PATH and SSL_CERT_FILE set to the CA
# bundle that trusts the stand-in. mDNS and every call stay on this machine. Run setup.sh first.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
exec unshare -n bash -c '
  set -u
  here=$1; shift
  run="$here/.run"
  ip link set lo up
  ip route add 224.0.0.0/4 dev lo
  export PATH="$here/bin:$PATH" SSL_CERT_FILE="$run/ca-bundle.pem" CURL_CA_BUNDLE="$run/ca-bundle.pem"
  export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
  dotnet "$run/relay/RelayService.dll" --state "$run/relay-state.json" --cert "$run/relay.pem" --key "$run/relay.key" > "$run/relay.log" 2>&1 &
  relay=$!
  for _ in $(seq 100); do curl -fs https://relay.example/stub/health >/dev/null 2>&1 && break; sleep 0.2; done
  "$@"; code=$?
  kill $relay 2>/dev/null
  exit $code' bash "$here" "$@"
