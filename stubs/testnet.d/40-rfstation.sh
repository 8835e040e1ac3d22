#!/usr/bin/env bash
# Test-network hook: the stand-in RF base station (stubs/RfStation) in the device namespace, on TCP
# 4001 and on a pseudo-terminal whose driver side is linked at $MVX_RUN/rfstation.tty, with three
# labels; the third loses image frames once, so its first verify reports missing frames. Creating
# $MVX_RUN/rfstation.drop drops its TCP clients. $MVX_RUN/rfstation.env tells the tests and the
# example where it is.
#   usage: 40-rfstation.sh up   (run by stubs/testnet.sh, which also ends it)
set -u
exe="$MVX_ROOT/stubs/RfStation/bin/Debug/net48/RfStation.exe"
port=4001 mac=00124B0000A1B2C3 labels=00124B000A000001,00124B000A000002,00124B000A000003 lossy=00124B000A000003
case "${1:-}" in
up)
    [ -f "$exe" ] || { echo "40-rfstation: $exe is missing, build first"; exit 1; }
    ip netns exec "$MVX_DEV_NS" mono "$exe" --port $port --tty "$MVX_RUN/rfstation.tty" --mac $mac --labels $labels \
        --verify-error $lossy --drop-file "$MVX_RUN/rfstation.drop" --bootp >"$MVX_RUN/rfstation.log" 2>&1 &
    printf '%s\n' "RFSTATION_PORT=$port" "RFSTATION_TTY=$MVX_RUN/rfstation.tty" "RFSTATION_MAC=$mac" \
        "RFSTATION_LABELS=$labels" "RFSTATION_LOSSY_LABEL=$lossy" "RFSTATION_DROP=$MVX_RUN/rfstation.drop" >"$MVX_RUN/rfstation.env"
    for _ in $(seq 50); do
        [ -L "$MVX_RUN/rfstation.tty" ] && ip netns exec "$MVX_DEV_NS" ss -ltn | grep -q ":$port " && exit 0
        sleep 0.2
    done
    echo "40-rfstation: the stand-in did not start"; cat "$MVX_RUN/rfstation.log"; exit 1
    ;;
esac
exit 0
