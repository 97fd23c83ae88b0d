#!/bin/sh
# Updater for a test: writes more than a pipe holds to each stream, then does stubs/Update.sh's work.
yes | head -c 200000
yes | head -c 200000 >&2
exec "$(dirname "$0")/../../stubs/Update.sh" "$@"
