#!/bin/sh
# Stages the stand-in runtime beside a built Launcher.exe in OUTDIR, with the checksum list that
# a release ships, computed from the staged files themselves.
set -e
[ -n "$1" ] || { echo "usage: stubs/stage.sh OUTDIR" >&2; exit 2; }
cp -R "$(dirname "$0")/vendor" "$1/"
cd "$1"
sha256sum vendor/electron/electron.exe vendor/electron/resources/app.asar > release-integrity.sha256
