#!/usr/bin/env bash
# Starts the program with its stand-ins on this X display: the portal stand-in with its sample page,
# and the window on dataDir (first argument, default ~/.baemin-portal), whose candidates list is
# seeded from stubs/owner-portal-candidates.json when absent.
set -e
cd "$(dirname "$0")"
data="${1:-$HOME/.baemin-portal}"
port="${PORTAL_PORT:-8443}"
dotnet build src -c Release -v q --nologo
mkdir -p "$data"
[ -f "$data/owner-portal-candidates.json" ] || cp stubs/owner-portal-candidates.json "$data/"
node stubs/portal/server.mjs stubs/portal/sample.json "$port" &
trap 'kill $!' EXIT
if [ -z "$WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS" ]; then
  export WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS="--no-sandbox --host-resolver-rules=\"MAP self.baemin.com:443 127.0.0.1:$port\" --ignore-certificate-errors"
fi
app="$PWD/src/bin/Release/net48"
mono "$app/BaeminPortal.exe" "$app" "$data" "$app"
