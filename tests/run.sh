#!/bin/sh
# Commande de test : construit tout, puis lance les tests sous Xvfb dans un espace réseau
# privé (lo et une paire veth 10.99.0.1 / 10.99.0.2) d'où aucun datagramme ne sort.
set -e
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build Tests.csproj
exec unshare -n sh -ec '
	ip link set lo up
	ip link add va type veth peer name vb
	ip addr add 10.99.0.1/24 dev va
	ip addr add 10.99.0.2/24 dev vb
	ip link set va up
	ip link set vb up
	xvfb-run -a dotnet test Tests.csproj --no-build'
