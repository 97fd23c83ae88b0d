#!/usr/bin/env bash
# Stand-in for Squirrel's Update.exe, which this machine lacks. It does the one thing that
# LauncherWindowsUtils asks of it: `Update.sh "--createShortcut=<target>"` creates the desktop
# shortcut <Desktop>/<target without .exe>.lnk, overwriting one already there. No Windows shell
# reads it here, so the shortcut holds the target's path as text.
set -euo pipefail
for arg in "$@"; do
  case "$arg" in
    --createShortcut=*)
      target=${arg#--createShortcut=}
      desktop="$HOME/Desktop"
      mkdir -p "$desktop"
      printf '%s\n' "$(cd "$(dirname "$0")" && pwd)/$target" > "$desktop/${target%.exe}.lnk"
      ;;
    *) echo "Update.sh: unknown argument $arg" >&2; exit 1 ;;
  esac
done
