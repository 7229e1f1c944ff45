#!/bin/sh
# Starts the firmware manager against the stand-ins, on this machine only (127.0.0.1).
#
#   stubs/run.sh [--port N] [--site DIR] [--mode test] [--server-only]
#                [--unit ROUTE TYPE FW BOOT]... [--licence ROUTE FILE] [--state DIR]
#
# Update server: starts stubs/UpdateServer (UpdateServer.exe <port> <site>) on 127.0.0.1:<port>
# (default 8431) serving the sample site (default stubs/UpdateServer/site, built by make_site.py
# when missing). Failure reports land in <site>/reports/.
# Program: copies the built program (src/bin/Debug/net48) to $ALRETEC_RUN_DIR (default
# /tmp/alretec-run), writes its FirmwareManager.exe.config there from src/App.config with the five
# settings pointed at the stand-in (https://update.alvotra.com/alretec/... becomes
# http://127.0.0.1:<port>/...; --mode test also lists test firmware) and runs it with mono; it
# needs a display (xvfb-run -a stubs/run.sh). The server stops when the program exits.
# --server-only runs just the update server in the foreground.
# Unit: each --unit plugs a unit of the device stand-in (stubs/Device/device.py, see its top for
# ROUTE, TYPE and versions) in as /dev/ttyUSB0 through socat, e.g. --unit cable FREEDOM 1.2 1.0,
# or a CCR: --unit cable CCR_CU 1.2 1.0 --unit 0 CCR_HS3 1.2 1.0; --licence gives a unit a
# licence file; the units keep what they hold in --state (default /tmp/alretec-unit). The program
# then runs with the USB adapter's stand-in, stubs/ptyshim (built with gcc when missing).
# Build first: dotnet build FirmwareManager.slnx
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
port=8431
site=$top/stubs/UpdateServer/site
mode=world
server_only=
units=
state=/tmp/alretec-unit
run_dir=$(mkdir -p "${ALRETEC_RUN_DIR:-/tmp/alretec-run}" && cd "${ALRETEC_RUN_DIR:-/tmp/alretec-run}" && pwd)

while [ $# -gt 0 ]; do
    case $1 in
        --port) port=$2; shift 2 ;;
        --site) site=$2; shift 2 ;;
        --mode) mode=$2; shift 2 ;;
        --server-only) server_only=1; shift ;;
        --unit) units="$units --unit $2 $3 $4 $5"; shift 5 ;;
        --licence) units="$units --licence $2 $(cd "$(dirname "$3")" && pwd)/$(basename "$3")"; shift 3 ;;
        --state) state=$2; shift 2 ;;
        *) echo "usage: stubs/run.sh [--port N] [--site DIR] [--mode test] [--server-only] [--unit ROUTE TYPE FW BOOT]... [--licence ROUTE FILE] [--state DIR]" >&2; exit 2 ;;
    esac
done

# --- update server stand-in ---
server=$top/stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe
program=$top/src/bin/Debug/net48/FirmwareManager.exe
for f in "$server" "$program"; do
    [ -f "$f" ] || { echo "run.sh: $f missing: run dotnet build FirmwareManager.slnx" >&2; exit 1; }
done
[ -f "$site/products.json" ] || python3 "$top/stubs/UpdateServer/make_site.py" "$site"
if [ -n "$server_only" ]; then
    exec mono "$server" "$port" "$site"
fi
mono "$server" "$port" "$site" &
server_pid=$!
unit_pid=
trap 'kill $server_pid $unit_pid 2>/dev/null' EXIT INT TERM
sleep 1
kill -0 $server_pid || { echo "run.sh: the update server did not start" >&2; exit 1; }

# --- unit stand-in on /dev/ttyUSB0, and the serial adapter's stand-in ---
if [ -n "$units" ]; then
    shim=$top/stubs/ptyshim/libptyshim.so
    [ -f "$shim" ] || gcc -shared -fPIC -O2 -o "$shim" "$top/stubs/ptyshim/ptyshim.c" -ldl
    mkdir -p "$state"
    socat pty,raw,echo=0,link=/dev/ttyUSB0 "EXEC:python3 $top/stubs/Device/device.py --state $state$units --log $state/device.log" &
    unit_pid=$!
    sleep 1
    export LD_PRELOAD=$shim
fi

# --- program, with its settings pointed at the stand-in ---
cp -r "$top/src/bin/Debug/net48/." "$run_dir/"
sed -e "s#https://update.alvotra.com/alretec#http://127.0.0.1:$port#" \
    -e "s#<value>world</value>#<value>$mode</value>#" \
    "$top/src/App.config" > "$run_dir/FirmwareManager.exe.config"
if grep -q "https://" "$run_dir/FirmwareManager.exe.config"; then
    echo "run.sh: a setting still names an outside address" >&2; exit 1
fi
mono "$run_dir/FirmwareManager.exe"
