#!/usr/bin/env bash
# Starts the desktop program here: runs setup.sh, builds, and opens the window inside the private
# network (private-network.sh) with the stand-ins, on the current DISPLAY or on an Xvfb (:99) that
# it starts.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/setup.sh"
dotnet build "$here/../src/PhotoBooth.Print.Desktop" -v q -nologo
exec "$here/private-network.sh" bash -c '
  if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 1280x1000x24 -nolisten tcp >/dev/null 2>&1 &
    export DISPLAY=:99
    sleep 1
  fi
  exec dotnet "$1/../src/PhotoBooth.Print.Desktop/bin/Debug/net10.0/PhotoBooth.Print.Desktop.dll"' bash "$here"
