#!/bin/sh
# Installs what building, running and testing the two programs needs on Debian.
set -e
apt-get update
DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends \
    mono-complete libgdiplus xvfb xauth xdotool imagemagick fonts-dejavu-core \
    poppler-utils libpoppler-glib8 libcairo2 cups printer-driver-cups-pdf \
    ca-certificates-mono openssl python3
# Mono starts CoverRenderer's relative WindowsPowerShell\v1.0\powershell.exe only when a file of that
# literal name sits beside the real path, so the stand-in gets a link under that name.
ln -sfn 'WindowsPowerShell/v1.0/powershell.exe' "$(dirname "$0")/stubs/WindowsPowerShell\\v1.0\\powershell.exe"
