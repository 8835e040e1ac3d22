#!/usr/bin/env bash
# Test-network hook (see stubs/testnet.sh): starts the discovery stand-ins of stubs/Discovery in the
# device namespace with fixed test values:
#   EBS50-TEST1  advertised by mDNS (_mivanix-ebs-service._tcp.local.) and, with the same MAC, answering
#                EBSfinder on UDP 23 under the name EBS50-FINDER1;
#   EBS50-TEST2  advertised by mDNS only;
#   EBS50-TEST3  advertised by mDNS only, with a model of "EBS-50" and nothing after it.
#   usage: 10-discovery.sh up   (run by stubs/testnet.sh, which also ends them)
set -u
exe=$(ls -t "$MVX_ROOT"/stubs/Discovery/bin/*/net48/Discovery.exe 2>/dev/null | head -n 1)

start() {   # start LOGNAME ARGS...
    local log="$MVX_RUN/$1.log"; shift
    ip netns exec "$MVX_DEV_NS" mono "$exe" "$@" >"$log" 2>&1 &
}

case "${1:-}" in
up)
    [ -n "$exe" ] || { echo "10-discovery: stubs/Discovery is not built"; exit 1; }
    start discovery-finder finder EBS50-FINDER1 G 00:12:4B:12:34:56 "$MVX_DEV_IP" 8080 1A2B 0042 15 1.05_eth
    start discovery-mdns1 mdns _mivanix-ebs-service._tcp.local. EBS50-TEST1 8080 "$MVX_DEV_IP" \
        serial=596523 mac=00:12:4B:12:34:56 "model=EBS-50 IBG1.05_eth" panid=1A2B lanid=0042 channel=15 version=IBG1.05_eth
    start discovery-mdns2 mdns _mivanix-ebs-service._tcp.local. EBS50-TEST2 8080 "$MVX_DEV_IP" \
        mac=00:12:4B:65:43:21 serial=12000000 "model=EBS-50 IBG1.06" panid=2B3C lanid=0043 channel=20 version=
    start discovery-mdns3 mdns _mivanix-ebs-service._tcp.local. EBS50-TEST3 8080 "$MVX_DEV_IP" \
        mac=00:12:4B:AB:CD:EF model=EBS-50
    # Ready when each has printed its first line.
    for i in $(seq 80); do
        [ "$(cat "$MVX_RUN"/discovery-*.log 2>/dev/null | grep -c -E '^(finder|mdns):')" -ge 4 ] && exit 0
        sleep 0.1
    done
    echo "10-discovery: stand-ins did not start"; cat "$MVX_RUN"/discovery-*.log; exit 1 ;;
esac
