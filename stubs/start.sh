#!/usr/bin/env bash
# Starts a program (UpdateWavescan or UpdateMicroWavescan) from a clean build together with the
# instrument stand-in on COM3 in the program's folder, under Mono with the ptysignals library and
# MONO_IOMAP=all, on the display there is (xvfb-run where none). Arguments after the program's
# name replace the stand-in's default arguments; the stand-in ends with the program.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
program=${1:-UpdateWavescan}
case "$program" in
  UpdateWavescan)
    dir="$top/src/UpdateWavescan/bin/Debug"
    instrument=(COM3 "LORVENEX I" wavescandual 0 2 1 4 "wave-scan dual" 1234567 4840 300) ;;
  UpdateMicroWavescan)
    dir="$top/src/UpdateMicroWavescan/bin/Debug"
    instrument=(COM3 "LORVENEX I" microwavescan 0 2 1 4 "micro wave-scan" 7654321 4850 300) ;;
  *)
    echo "Usage: $0 UpdateWavescan|UpdateMicroWavescan [stand-in arguments]" >&2
    exit 2 ;;
esac
shift || true
[ $# -gt 0 ] && instrument=("$@")
dotnet build "$top/UpdateFirmware.sln" -nologo -v q
run="$top/stubs/ptysignals/run.sh"
cd "$dir"
"$run" mono "$top/stubs/Instrument/bin/Debug/Instrument.exe" "${instrument[@]}" &
stand_in=$!
trap 'kill $stand_in 2>/dev/null; rm -f COM3' EXIT
sleep 2
if [ -n "$DISPLAY" ]; then
  "$run" mono "$program.exe"
else
  xvfb-run -a "$run" mono "$program.exe"
fi
