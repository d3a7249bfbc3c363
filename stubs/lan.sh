#!/bin/bash
# Stand-in for a LAN: the programs look for an interface with a gateway and an IPv4 address,
# and their multicast must stay on this machine. Run as root with a command after it: the first
# time it makes the network namespace "lan" holding a veth pair (lan0 with 10.201.6.2/24 and a
# default route via 10.201.6.1, lan1 and lo up), later it reuses it; then it runs the command
# inside it. Programs started through it share that one LAN.
set -e
if [ ! -e /run/netns/lan ]; then
	ip netns add lan
	ip -n lan link add lan0 type veth peer name lan1
	ip -n lan addr add 10.201.6.2/24 dev lan0
	ip -n lan link set lo up
	ip -n lan link set lan0 up
	ip -n lan link set lan1 up
	ip -n lan route add default via 10.201.6.1 dev lan0
fi
exec ip netns exec lan "$@"
