#!/usr/bin/env bash
# Builds everything, starts the web API stand-in (stubs/WebApis) on a free port, runs the tests through it, stops it.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/WebApis
dotnet build tests/StorePlugin.Tests

work=$(mktemp -d)
dotnet stubs/WebApis/bin/Debug/net10.0/WebApis.dll --catalogue stubs/WebApis/catalogue.json --pem "$work/webapis.pem" > "$work/webapis.log" &
pid=$!
trap 'kill $pid; rm -rf "$work"' EXIT
until grep -q '^listening on' "$work/webapis.log"; do kill -0 $pid; sleep 0.2; done

HTTPS_PROXY="http://$(sed -n 's/^listening on //p' "$work/webapis.log")" SSL_CERT_FILE="$work/webapis.pem" \
    dotnet test tests/StorePlugin.Tests --no-build
