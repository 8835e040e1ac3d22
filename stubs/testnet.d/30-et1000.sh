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
# The user is shared by test-network runs that overlap; the last one to end removes it.
runs=/run/mvx-et1000.runs password=/run/mvx-et1000.password
exec 9>/run/mvx-et1000.flock && flock 9
others() { grep -vxF "$MVX_RUN" "$runs" 2>/dev/null | while read -r r; do [ -d "$r" ] && echo "$r"; done; }
exe=$(ls -t "$MVX_ROOT"/stubs/Discovery/bin/*/net48/Discovery.exe 2>/dev/null | head -n 1)
case "${1:-}" in
up)
    [ -n "$exe" ] || { echo "30-et1000: stubs/Discovery is not built"; exit 1; }
    if [ ! -s "$password" ]; then
        id "$user" >/dev/null 2>&1 && { echo "30-et1000: user $user exists already"; exit 1; }
        useradd -m -d "$home" -s /bin/bash "$user" && tr -dc A-Za-z0-9 </dev/urandom | head -c 16 >"$password" &&
            echo "$user:$(cat "$password")" | chpasswd || exit 1
    fi
    { others; echo "$MVX_RUN"; } >"$runs.new" && mv "$runs.new" "$runs"
    install -m 755 -o "$user" -g "$user" "$stub/stop.sh" "$stub/start.sh" "$home/"
    install -m 644 -o "$user" -g "$user" "$stub/bashrc" "$home/.bashrc"
    echo '. ~/.bashrc' >"$home/.bash_profile"
    ip netns exec "$MVX_DEV_NS" mono "$exe" mdns _mivanix-esl-service._tcp.local. "ET1000-$serial" 22 "$MVX_DEV_IP" \
        serial=$serial variant=$variant version=$version >"$MVX_RUN/et1000-mdns.log" 2>&1 9>&- &
    printf 'ET1000_LOGIN=%s\nET1000_PASSWORD=%s\nET1000_HOME=%s\nET1000_SERIAL=%s\nET1000_VARIANT=%s\nET1000_VERSION=%s\nET1000_ADVERTISER_PID=%s\n' \
        "$user" "$(cat "$password")" "$home" "$serial" "$variant" "$version" $! >"$MVX_RUN/et1000.env"
    for i in $(seq 80); do
        grep -q '^mdns:' "$MVX_RUN/et1000-mdns.log" && exit 0
        sleep 0.1
    done
    echo "30-et1000: advertiser did not start"; cat "$MVX_RUN/et1000-mdns.log"; exit 1 ;;
down)
    pid=$(sed -n 's/^ET1000_ADVERTISER_PID=//p' "$MVX_RUN/et1000.env" 2>/dev/null)
    [ -n "$pid" ] && kill "$pid" 2>/dev/null && kill -CONT "$pid" 2>/dev/null
    others >"$runs.new" && mv "$runs.new" "$runs"
    if [ ! -s "$runs" ]; then
        userdel -r -f "$user" 2>/dev/null
        rm -f "$runs" "$password"
    fi
    ;;
esac
exit 0
