#!/usr/bin/env bash
# The self-test (src/SelfTest.cs) in both of its modes: builds, writes the test zips, starts the
# local test server and runs --selftest on the zip files on disk, then over HTTP, each with a fresh
# data folder. Fails when either run fails.
set -u
cd "$(dirname "$0")/.."
dotnet build -nologo -v q CalteTo.csproj || exit 1
work=$(mktemp -d)
python3 tests/make_zips.py "$work/zips" || exit 1
python3 tests/server.py "$work/zips" "$work/port" 120 &
server=$!
trap 'kill $server 2>/dev/null; rm -rf "$work"' EXIT
for i in $(seq 100); do [ -f "$work/port" ] && break; sleep 0.1; done
# One X server for both runs, which does not reset when the first run's connection closes (a
# reset can refuse the second run's display).
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" bash -c '
    status=0
    mono bin/Debug/net48/CalteTo.exe --selftest --source "$1" --data "$2" || status=1
    mono bin/Debug/net48/CalteTo.exe --selftest --source "$3" --data "$4" || status=1
    exit $status' selftest \
    "$work/zips/GalvoRa-win64-test-0001.zip" "$work/GalvoRa-files" \
    "http://127.0.0.1:$(cat "$work/port")/files/GalvoRa-win64-test-0001.zip" "$work/GalvoRa-http"
