#!/usr/bin/env bash
# Starts, when not yet up, what the cloud part of PrintDude needs on this machine: the real Firebase Auth
# emulator (npm firebase-tools, 127.0.0.1:9099) and the stand-in server of stubs/nuvem (Firestore
# 127.0.0.1:8181, Storage 127.0.0.1:9198, the site at PRINTDUDE_SITE). Logs and data go to
# .servicos/. Waits until all of them answer.
set -euo pipefail
cd "$(dirname "$0")/.."
export PRINTDUDE_SITE="${PRINTDUDE_SITE:-http://127.0.0.1:8787}"
aberta() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
mkdir -p .servicos
[ -d node_modules/firebase-tools ] || npm ci --no-audit --no-fund >.servicos/npm.log 2>&1
if ! aberta 9099; then
  nohup npx firebase emulators:start --only auth --project seu-projeto >.servicos/auth.log 2>&1 &
fi
porta_site="${PRINTDUDE_SITE##*:}"
if ! aberta 8181; then
  nohup node stubs/nuvem/servidor.js >.servicos/nuvem.log 2>&1 &
fi
for _ in $(seq 1 120); do
  aberta 9099 && aberta 8181 && aberta 9198 && aberta "${porta_site%%/*}" && exit 0
  sleep 0.5
done
echo "os serviços não subiram; veja .servicos/*.log" >&2
exit 1
