#!/bin/bash
# Builds and runs the tests (arguments go to dotnet test, e.g. --filter). Starts the servers the tests use on loopback addresses (DNS on
# 127.0.0.2:53 with the records of tests/dns.conf, and the others below) and stops them at the end.
set -u
cd "$(dirname "$0")/.."
pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT

# DNS: dnsmasq answers only the records that the tests need
dnsmasq --keep-in-foreground --no-resolv --no-hosts --no-dhcp-interface= --bind-interfaces \
    --listen-address=127.0.0.2 --port=53 --user=root --conf-file=tests/dns.conf &
pids+=($!)

# Stand-ins for the OpenAI and AbuseIPDB services (stubs/), on fixed loopback ports
for stub in openai:18081 abuseipdb:18082; do
    dotnet build "stubs/${stub%:*}" -v q -nologo | grep " error "
    dotnet "stubs/${stub%:*}/bin/Debug/net10.0/${stub%:*}.dll" "${stub#*:}" >"/tmp/taldalio-stub-${stub%:*}.log" 2>&1 &
    pids+=($!)
done

# SpamAssassin: Debian's spamd on 127.0.0.1:7830, local tests only (no DNS lookups)
spamd --listen=127.0.0.1:7830 --allowed-ips=127.0.0.1 -u debian-spamd --local --nouser-config \
    --max-children=2 --syslog=stderr >/tmp/taldalio-spamd.log 2>&1 &
pids+=($!)

dotnet test tests/taldalio.Tests "$@" 2>&1 | tee "${TEST_LOG:-/dev/null}"
exit ${PIPESTATUS[0]}
