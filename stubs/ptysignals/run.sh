#!/usr/bin/env bash
# Builds the ptysignals library where it is missing or older than its source, then runs the
# command given with it preloaded and with MONO_IOMAP=all.
here=$(cd "$(dirname "$0")" && pwd)
if [ ! -f "$here/libptysignals.so" ] || [ "$here/ptysignals.c" -nt "$here/libptysignals.so" ]; then
  gcc -shared -fPIC -O2 -o "$here/libptysignals.so" "$here/ptysignals.c" -ldl || exit 1
fi
export LD_PRELOAD="$here/libptysignals.so${LD_PRELOAD:+:$LD_PRELOAD}" MONO_IOMAP=all
exec "$@"
