#!/usr/bin/env bash
# Test-network hook: the stand-in ET1000 display of stubs/ET1000/ in the device namespace. It is
# user player (home /home/player, with the player's stop.sh and start.sh) on the shared sshd of
# 20-sshd.sh, and an mDNS advertiser (stubs/Discovery) announcing _mivanix-esl-service._tcp.local.
# with TXT serial, variant and version. Login, TXT values and the advertiser's pid (tests stop and
# continue it to make the display fall silent) go to $MVX_RUN/et1000.env.
#   usage: 30-et1000.sh up|down   (run by stubs/testnet.sh)
set -u
user=player home=/home/player stub="$MVX_ROOT/stubs/ET1000"
serial=ET10020012345 variant=ET1100 version=IBSV0102
. "$MVX_ROOT/stubs/testnet.d/user.bash"
exe=$(ls -t "$MVX_ROOT"/stubs/Discovery/bin/*/net48/Discovery.exe 2>/dev/null | head -n 1)
case "${1:-}" in
up)
    [ -n "$exe" ] || { echo "30-et1000: stubs/Discovery is not built"; exit 1; }
    user_up "$user" "$home" || exit 1
    install -m 755 -o "$user" -g "$user" "$stub/stop.sh" "$stub/start.sh" "$home/"
    install -m 644 -o "$user" -g "$user" "$stub/bashrc" "$home/.bashrc"
    echo '. ~/.bashrc' >"$home/.bash_profile"
    ip netns exec "$MVX_DEV_NS" mono "$exe" mdns _mivanix-esl-service._tcp.local. "ET1000-$serial" 22 "$MVX_DEV_IP" \
        serial=$serial variant=$variant version=$version >"$MVX_RUN/et1000-mdns.log" 2>&1 9>&- &
    printf 'ET1000_LOGIN=%s\nET1000_PASSWORD=%s\nET1000_HOME=%s\nET1000_SERIAL=%s\nET1000_VARIANT=%s\nET1000_VERSION=%s\nET1000_ADVERTISER_PID=%s\n' \
        "$user" "$password" "$home" "$serial" "$variant" "$version" $! >"$MVX_RUN/et1000.env"
    for i in $(seq 80); do
        grep -q '^mdns:' "$MVX_RUN/et1000-mdns.log" && exit 0
        sleep 0.1
    done
    echo "30-et1000: advertiser did not start"; cat "$MVX_RUN/et1000-mdns.log"; exit 1 ;;
down)
    user_down "$user" ;;
esac
exit 0
