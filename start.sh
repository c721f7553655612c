#!/usr/bin/env bash
# Runs sbPopper here, on the current DISPLAY, with stand-ins for two SoundBridge players and the
# Last.fm client, all inside a private network namespace that this script makes (unshare -n), so
# the SSDP search never reaches the machine's own network. Needs root and a build (README.md).
# Given a command instead, it runs that command in such a namespace (.ci/run runs the tests so).
set -eu
dir=$(dirname "$0")
if [ -z "${SBPOPPER_NETNS:-}" ]; then
	exec env SBPOPPER_NETNS=1 unshare -n "$0" "$@"
fi

# The program's side is 10.44.0.1, the players are 10.44.0.2 and 10.44.0.3.
ip link set lo up
ip link add sbp0 type veth peer name sbp1
ip addr add 10.44.0.1/24 dev sbp0
ip addr add 10.44.0.2/24 dev sbp1
ip addr add 10.44.0.3/24 dev sbp1
ip link set sbp0 up
ip link set sbp1 up
if [ $# -gt 0 ]; then
	exec "$@"
fi

trap 'kill $(jobs -p) 2>/dev/null' EXIT
mono "$dir"/stubs/LastFM/bin/Debug/net48/LastFM.exe &
mono "$dir"/stubs/SoundBridge/bin/Debug/net48/SoundBridge.exe "Living Room" 10.44.0.2 \
	"Blue in Green|Kind of Blue|Miles Davis|337000" "So What|Kind of Blue|Miles Davis|562000" &
mono "$dir"/stubs/SoundBridge/bin/Debug/net48/SoundBridge.exe "Kitchen" 10.44.0.3 \
	"Naima|Giant Steps|John Coltrane|261000" "Mr. P.C.|Giant Steps|John Coltrane|417000" &
mono "$dir"/src/bin/Debug/net48/sbPopper.exe
