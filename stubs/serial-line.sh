#!/usr/bin/env bash
# Device stand-in: two virtual serial lines, each a socat pseudo-terminal pair, with Modbus devices
# (stubs/modbus_device.py) on the far end. The driver opens /tmp/modbus-serial/COM1 and COM2.
#   COM1: RTU, 9600, devices 1 and 2.    COM2: ASCII, 19200, device 3.
# Every mono process that opens a line runs with stubs/pty_modem_lines.so preloaded.
# Usage: bash stubs/serial-line.sh start|stop
set -eu
stubs=$(cd "$(dirname "$0")" && pwd)
dir=/tmp/modbus-serial
pids=$dir/pids

stop() {
    if [ -f $pids ]; then kill $(cat $pids) 2>/dev/null || true; fi
    rm -f $pids
}

case "${1:-}" in
start)
    [ -f "$stubs/pty_modem_lines.so" ] ||
        gcc -shared -fPIC -o "$stubs/pty_modem_lines.so" "$stubs/pty_modem_lines.c" -ldl
    stop
    mkdir -p $dir
    for line in COM1 COM2; do
        socat pty,raw,echo=0,link=$dir/$line pty,raw,echo=0,link=$dir/$line.device &>>$dir/log & echo $! >>$pids
    done
    for _ in $(seq 50); do
        [ -e $dir/COM1.device ] && [ -e $dir/COM2.device ] && break
        sleep 0.1
    done
    /usr/bin/python3 "$stubs/modbus_device.py" $dir/COM1.device RTU 9600 1 2 &>>$dir/log & echo $! >>$pids
    /usr/bin/python3 "$stubs/modbus_device.py" $dir/COM2.device ASCII 19200 3 &>>$dir/log & echo $! >>$pids
    # Ready when device 1 answers on COM1 and device 3 on COM2.
    /usr/bin/python3 - <<PY
import os, select, sys, termios, time
for port, request in (("COM1", bytes.fromhex("01040000000131CA")), ("COM2", b":030400000001F8\\r\\n")):
    line = os.open("$dir/" + port, os.O_RDWR | os.O_NOCTTY)
    for _ in range(50):
        os.write(line, request)
        if select.select([line], [], [], 0.2)[0]:
            break
    else:
        sys.exit("serial-line: no device answers on " + port)
    time.sleep(0.3)
    termios.tcflush(line, termios.TCIFLUSH)
    os.close(line)
PY
    ;;
stop) stop ;;
*) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
