#!/usr/bin/env bash
# Starts the add-on site stand-in (stubs/addons-site) on loopback, then the manager against it:
# HTTPS_PROXY points the manager's own HttpClient at the stand-in's forwarder and SSL_CERT_FILE
# trusts its certificate. MYFOREVER_MANAGER_STATE_DIR, when set, is handed on. The stand-in stops
# when the window closes.
# Usage: stubs/run-manager.sh [sources folder]   (default: stubs/addons-site/sample)
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
sources=$(cd "${1:-$root/stubs/addons-site/sample}" && pwd)
work=$(mktemp -d)
dotnet build "$root/stubs/addons-site" -v q -nologo -clp:ErrorsOnly
dotnet build "$root/MiteTec.Desktop" -v q -nologo -clp:ErrorsOnly
dotnet "$root/stubs/addons-site/bin/Debug/net10.0/AddonsSite.dll" "$sources" "$work" &
site=$!
trap 'kill $site 2>/dev/null || true; rm -rf "$work"' EXIT
for _ in $(seq 150); do [ -s "$work/proxy-port" ] && break; sleep 0.2; done
[ -s "$work/proxy-port" ] || { echo "the add-on site stand-in did not start" >&2; exit 1; }
HTTPS_PROXY="http://127.0.0.1:$(cat "$work/proxy-port")" SSL_CERT_FILE="$work/addons.example.pem" \
    dotnet "$root/MiteTec.Desktop/bin/Debug/net10.0/MiteTec.Desktop.dll"
