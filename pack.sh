#!/usr/bin/env bash
# ./pack.sh APP_DIR OUT makes the self-extracting installer. OUT's layout:
#   Setup executable | zip of APP_DIR's contents | ASCII "AAIAUDIT_SFX_ZIP_V1" | zip length, 8 bytes little-endian
# On Windows the same trailer goes after Setup.exe itself. Here Setup.exe is bundled with Mono into
# a native executable, since under `mono Setup.exe` the main module, which Setup reads, is the runtime.
set -e
[ $# -eq 2 ] || { echo "usage: $0 APP_DIR OUT" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
app=$(cd "$1" && pwd)
out=$(realpath -m "$2")
MSBUILDDISABLENODEREUSE=1 dotnet build "$here/src" -c Release -nologo -v q
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
# -z is kept: without it the bundled binary crashes at start.
mkbundle --custom -z --deps --i18n none -L /usr/lib/mono/4.5 -o "$tmp/setup" "$here/src/bin/Release/net48/Setup.exe"
(cd "$app" && zip -qr "$tmp/app.zip" .)
len=$(stat -c %s "$tmp/app.zip")
{
  cat "$tmp/setup" "$tmp/app.zip"
  printf AAIAUDIT_SFX_ZIP_V1
  for i in 0 1 2 3 4 5 6 7; do printf "\\$(printf %03o $(((len >> (8 * i)) & 255)))"; done
} > "$out"
chmod +x "$out"
