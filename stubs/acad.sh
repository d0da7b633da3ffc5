#!/usr/bin/env bash
# Stand-in for AutoCAD, not a rebuild of it. The updater sees AutoCAD only as processes named
# "acad", so this starts one: a copy of `sleep` named acad (Mono finds processes by their
# executable's name). It runs in the background until killed, and its PID is printed:
#   pid=$(stubs/acad.sh); ...; kill "$pid"
set -e
dir=$(mktemp -d)
cp "$(command -v sleep)" "$dir/acad"
"$dir/acad" infinity >/dev/null 2>&1 &
echo $!
