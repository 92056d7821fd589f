#!/usr/bin/env bash
# The README's start command: runs the built program under Mono with the Windows API stand-in
# (stubs/win32) and its sample desktop. Builds nothing; the exe's folder is PVB_EXE_DIR
# (default src/bin/Debug/net48), the desktop file PVB_DESKTOP (default /tmp/pvb-desktop.txt).
set -e
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
exe_dir="${PVB_EXE_DIR:-$here/../../src/bin/Debug/net48}"
export PVB_DESKTOP="${PVB_DESKTOP:-/tmp/pvb-desktop.txt}"
export MONO_IOMAP=all
export PATH="$here:$PATH"   # explorer.exe: the shell stand-in
[ -e "$PVB_DESKTOP" ] || cp "$here/desktop.txt" "$PVB_DESKTOP"

# Each game's exe under \tmp\pvb-games: a script that, when started, opens a fresh window of its game
# (a new window line, with its own HWND and PID) on the desktop.
while IFS=$'\t' read -r kind hwnd pid exe rest; do
    [ "$kind" = window ] && [[ "$exe" == '\tmp\pvb-games\'* ]] || continue
    file="${exe//\\//}"
    mkdir -p "$(dirname "$file")"
    {
        echo '#!/bin/bash'
        echo '# A made-up game of the stand-in desktop (made by stubs/win32/start.sh).'
        printf 'line=%q\n' "$exe"$'\t'"$rest"
        echo 'printf '\''window\t0x%08X\t%d\t%s\n'\'' $((0x00800000 + $$)) $$ "$line" >> "${PVB_DESKTOP:-/tmp/pvb-desktop.txt}"'
    } > "$file"
    chmod +x "$file"
done < "$PVB_DESKTOP"

cmd=(mono "$exe_dir/PvBorderless.exe" "$@")
if [ -n "$DISPLAY" ]; then exec "${cmd[@]}"; fi
exec xvfb-run -a -s "-screen 0 1920x1080x24" "${cmd[@]}"
