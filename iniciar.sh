#!/usr/bin/env bash
# Builds and starts PrintDude on Linux with what it needs from stubs/ (see README.md): the Firebase
# Auth emulator and the stand-in server for Firestore, Storage and the site (stubs/servicos.sh).
# With no DISPLAY it brings up Xvfb, and Debian's trayer as the tray for the notification icon.
# Arguments go to PrintDude.exe (for example --bandeja, --sair, --teste-desenho PASTA).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src -nologo -v quiet >/dev/null
export PRINTDUDE_EMU=1 PRINTDUDE_SITE="${PRINTDUDE_SITE:-http://127.0.0.1:8787}"
bash stubs/servicos.sh
if [ -z "${DISPLAY:-}" ]; then
  exec 3< <(Xvfb -displayfd 1 -screen 0 1280x1024x24 -nolisten tcp 2>/dev/null)
  read -r numero <&3
  export DISPLAY=":$numero"
  echo "Xvfb em $DISPLAY"
  trayer --edge top --align right --widthtype request --height 24 >/dev/null 2>&1 &
fi
exec mono src/bin/Debug/net48/PrintDude.exe "$@"
