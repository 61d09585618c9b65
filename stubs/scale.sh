#!/usr/bin/env bash
# Stand-in scale. It makes a pseudo-terminal pair with socat: PORT is the scale's serial port, for the
# program to open, and PORT.scale is the scale's own end. It writes each frame it is given (the
# arguments, or else the lines of its input) to its end as a scale of KIND sends it, one a second,
# and prints what the program sends to the scale. Given arguments, it starts once the program has
# opened PORT and keeps the line until Ctrl-C.
# Usage: stubs/scale.sh elphinstone|iconix|loadrite PORT [FRAME...]
# Elphinstone frames are the 11 characters between STX and ETX: 9 of weight, 2 of channel.
kind=$1 port=$2
shift 2
socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link="$port.scale" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
while [ ! -e "$port.scale" ]; do sleep 0.1; done
exec 3<>"$port.scale"
cat <&3 &
send() {
    if [ "$kind" = elphinstone ]; then printf '\002%s\003\r\n' "$1" >&3; else printf '%s\r\n' "$1" >&3; fi
    sleep 1
}
if [ $# -gt 0 ]; then
    pts=$(readlink "$port")
    until [ "$(ls -l /proc/[0-9]*/fd 2>/dev/null | grep -c " $pts\$")" -gt 1 ]; do sleep 0.2; done
    for frame; do send "$frame"; done
    wait
else
    while IFS= read -r frame; do send "$frame"; done
fi
