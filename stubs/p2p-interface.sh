#!/usr/bin/env bash
# Stand-in for a LAN adapter, for the P2P path on one machine: NetworkInformation takes local
# addresses only from an adapter that is up and not a loopback one. This makes a veth pair
# lcc0/lcc1 and gives lcc0 the loopback-range address 127.0.0.2, where the STUN stand-in listens;
# the two tasks then find 127.0.0.2 as their local address. Needs root; does nothing if present.
set -eu
if ! ip -br addr show dev lcc0 2>/dev/null | grep -q 127.0.0.2; then
  ip link add lcc0 type veth peer name lcc1
  ip addr add 127.0.0.2/32 dev lcc0
  ip link set lcc0 up
  ip link set lcc1 up
fi
