#!/usr/bin/env bash
# Starts the product here with its stand-ins (stubs/), as a user would.
#   ./baslat.sh welvanix   builds WelvaNix, writes .NET 4.8's Release value into Mono's registry, starts the
#                          panel stand-in (stubs/Panel, 127.0.0.1:8650) and WelvaNix.exe under the display
#                          (its own Xvfb :99 with trayer when DISPLAY is unset) with WELVANIX_PANEL pointing at it.
#   ./baslat.sh zincir     the whole chain: the İşim360 stand-in (127.0.0.1:1456), NortaFen (127.0.0.1:1455) pointed
#                          at it, then the same as welvanix; the panel stand-in passes invoices to NortaFen.
set -euo pipefail
cd "$(dirname "$0")"
kayit=/tmp/welvanix-baslat
mkdir -p "$kayit"

arka() {  # name, command...: start in the background once, log to $kayit/name.log
  local ad=$1; shift
  if [ -f "$kayit/$ad.pid" ] && kill -0 "$(cat "$kayit/$ad.pid")" 2>/dev/null; then return; fi
  "$@" >"$kayit/$ad.log" 2>&1 &
  echo $! >"$kayit/$ad.pid"
}

panel() {
  dotnet build -v q -nologo stubs/Panel/Panel.csproj >/dev/null
  arka panel dotnet stubs/Panel/bin/Debug/net10.0/Panel.dll "$PWD/stubs/Panel/panel.json"
}

zincir() {
  dotnet build -v q -nologo stubs/Isim360/Isim360.csproj >/dev/null
  dotnet build -v q -nologo 002_NortaFen/NortaFen.csproj >/dev/null
  arka isim360 dotnet stubs/Isim360/bin/Debug/net10.0/Isim360.dll "$PWD/stubs/Isim360/isim360.json"
  arka nortafen env NORTAFEN_ADRES=http://127.0.0.1:1456 NORTAFEN_ANAHTARI=deneme-anahtari \
    dotnet 002_NortaFen/bin/Debug/net10.0/NortaFen.dll
}

welvanix() {
  dotnet build -v q -nologo 001_WelvaNix/WelvaNix.csproj >/dev/null
  # What the Windows host holds: .NET Framework 4.8's Release value (Program.Main reads it).
  local k="/etc/mono/registry/LocalMachine/software/microsoft/net framework setup/ndp/v4/full"
  mkdir -p "$k"
  printf '<values>\n<value name="Release"\ntype="int">528040</value>\n</values>\n' >"$k/values.xml"
  if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    arka xvfb Xvfb :99 -screen 0 1280x800x24
    sleep 1
    arka trayer trayer --edge bottom --align right --widthtype pixel --width 120 --height 32
  fi
  # WelvaNix runs through a copy of the Mono runtime: under Mono the running file (what an install or a
  # self-update touches) is the runtime, so it must never be the system's own.
  cp -f "$(readlink -f "$(command -v mono)")" "$kayit/mono.yeni" && mv -f "$kayit/mono.yeni" "$kayit/mono"
  arka welvanix env WELVANIX_PANEL="${WELVANIX_PANEL:-http://127.0.0.1:8650}" LD_LIBRARY_PATH="$PWD/001_WelvaNix/bin/Debug/net48" \
    "$kayit/mono" 001_WelvaNix/bin/Debug/net48/WelvaNix.exe
  echo "WelvaNix started on DISPLAY=$DISPLAY; logs in $kayit"
}

case "${1:-}" in
  welvanix) panel; welvanix ;;
  zincir) zincir; panel; welvanix ;;
  *) echo "usage: $0 welvanix|zincir"; exit 2 ;;
esac
