#!/usr/bin/env bash
# Test network: runs a command in a "host" network namespace joined by one veth pair to a
# "device" namespace where the device stand-ins run, so no discovery, mDNS or device traffic
# reaches the machine's own network. Every stand-in is started by a hook in stubs/testnet.d/
# ("NAME.sh up" starts it in the device namespace; on exit every process in both namespaces is
# ended, then "NAME.sh down" removes what else it made). Everything made here is removed on exit,
# also when a step fails.
#   usage: bash stubs/testnet.sh COMMAND [ARGS...]   (as root)
set -u
cmd=("$@")
[ ${#cmd[@]} -gt 0 ] || { echo "usage: $0 COMMAND [ARGS...]"; exit 2; }
export MVX_ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export MVX_HOST_NS="mvxh$$" MVX_DEV_NS="mvxd$$"
export MVX_HOST_IP="10.57.0.1" MVX_DEV_IP="10.57.0.2"
export MVX_RUN="$(mktemp -d /tmp/mvxnet.XXXXXX)"
hooks=("$MVX_ROOT"/stubs/testnet.d/*.sh)
[ -e "${hooks[0]}" ] || hooks=()

cleanup() {
    for ns in "$MVX_DEV_NS" "$MVX_HOST_NS"; do
        pids=$(ip netns pids "$ns" 2>/dev/null)
        [ -n "$pids" ] && { kill $pids; sleep 0.5; kill -9 $(ip netns pids "$ns"); } 2>/dev/null
        ip netns del "$ns" 2>/dev/null
    done
    for ((i=${#hooks[@]}-1; i>=0; i--)); do bash "${hooks[$i]}" down >>"$MVX_RUN/hooks.log" 2>&1; done
    rm -rf "$MVX_RUN"
}
trap cleanup EXIT
trap 'exit 130' INT TERM

ip netns add "$MVX_HOST_NS" && ip netns add "$MVX_DEV_NS" || exit 1
ip link add "mvh$$" netns "$MVX_HOST_NS" type veth peer name "mvd$$" netns "$MVX_DEV_NS" || exit 1
for side in "$MVX_HOST_NS mvh$$ $MVX_HOST_IP" "$MVX_DEV_NS mvd$$ $MVX_DEV_IP"; do
    set -- $side
    ip -n "$1" link set lo up && ip -n "$1" link set "$2" up && ip -n "$1" addr add "$3/24" brd + dev "$2" &&
    ip -n "$1" route add default dev "$2" && ip -n "$1" route add 224.0.0.0/4 dev "$2" || exit 1
done
export MVX_HOST_IF="mvh$$" MVX_DEV_IF="mvd$$"

for hook in "${hooks[@]}"; do
    bash "$hook" up >>"$MVX_RUN/hooks.log" 2>&1 || { echo "testnet: $hook failed"; cat "$MVX_RUN/hooks.log"; exit 1; }
done

ip netns exec "$MVX_HOST_NS" "${cmd[@]}"
rc=$?
[ $rc -eq 0 ] || { echo "testnet: stand-in log:"; cat "$MVX_RUN"/*.log 2>/dev/null | tail -n 200; }
exit $rc
