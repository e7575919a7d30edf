#!/usr/bin/env bash
# tests/lab.sh - isolated network lab for the Velmera audit tool (run as root).
# Two namespaces joined by a veth pair on 10.77.0.0/24:
#   velmera-test (10.77.0.1) - the project's test host; also owns 8.8.8.8,
#                              8.8.4.4 and 1.1.1.1 on lo (the code's fixed targets)
#   velmera-host (10.77.0.2) - the program's host; default route + DNS -> 10.77.0.1
# No traffic leaves the namespaces.
# Usage: tests/lab.sh up | down | run CMD [ARGS...]
set -euo pipefail

HOST=velmera-host TEST=velmera-test
NETNS_DIR=/etc/netns/$HOST

down() {
    ip netns del "$HOST" 2>/dev/null || true   # deleting a netns also removes its veth end
    ip netns del "$TEST" 2>/dev/null || true
    rm -rf "$NETNS_DIR"
    rmdir /etc/netns 2>/dev/null || true        # only if now empty
}

up() {
    down
    ip netns add "$HOST"
    ip netns add "$TEST"
    ip link add veth-vh netns "$HOST" type veth peer name veth-vt netns "$TEST"
    ip -n "$TEST" link set lo up
    ip -n "$TEST" addr add 10.77.0.1/24 dev veth-vt
    ip -n "$TEST" link set veth-vt up
    for a in 8.8.8.8 8.8.4.4 1.1.1.1; do ip -n "$TEST" addr add "$a/32" dev lo; done
    ip -n "$HOST" link set lo up
    ip -n "$HOST" addr add 10.77.0.2/24 dev veth-vh
    ip -n "$HOST" link set veth-vh up
    ip -n "$HOST" route add default via 10.77.0.1
    # veth carrier comes up asynchronously; Mono skips NICs whose operstate is not "up"
    for _ in $(seq 50); do
        [ "$(ip netns exec "$HOST" cat /sys/class/net/veth-vh/operstate)" = up ] && break
        sleep 0.1
    done
    mkdir -p "$NETNS_DIR"
    echo "nameserver 10.77.0.1" > "$NETNS_DIR/resolv.conf"
    cat > "$NETNS_DIR/hosts" <<EOF
127.0.0.1 localhost
127.0.1.1 $(hostname)
10.77.0.1 google.com login.microsoftonline.com s3.amazonaws.com amazonaws.com sts.amazonaws.com
EOF
}

case "${1:-}" in
    up)   up ;;
    down) down ;;
    run)  shift; [ $# -gt 0 ] || { echo "usage: $0 run CMD [ARGS...]" >&2; exit 2; }
          exec ip netns exec "$HOST" "$@" ;;
    *)    echo "usage: $0 up | down | run CMD [ARGS...]" >&2; exit 2 ;;
esac
