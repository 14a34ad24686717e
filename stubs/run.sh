#!/usr/bin/env bash
# Runs the command it is given with the stand-in for Windows' native functions (win32.c, built
# here into libadvapi32.so when missing): advapi32.dll is found as libadvapi32.so on
# LD_LIBRARY_PATH, and kernel32.dll, which Mono maps to the process's own symbols, through
# LD_PRELOAD. MONO_IOMAP=all lets the backslash paths the program builds reach real folders.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
if [ ! -f "$here/libadvapi32.so" ]; then
  gcc -shared -fPIC -O2 -o "$here/libadvapi32.so" "$here/win32.c"
fi
export LD_PRELOAD="$here/libadvapi32.so${LD_PRELOAD:+:$LD_PRELOAD}"
export LD_LIBRARY_PATH="$here${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_IOMAP=all
exec "$@"
