#!/usr/bin/env bash
# Installs Debian's unbound (and dig) for Protect.Client (022), which starts its own Unbound from its
# output's Server/ folder. Stops and disables the package's own unbound service so it holds neither
# port 53 nor its control port. Safe to run again.
set -euo pipefail

if ! command -v unbound >/dev/null || ! command -v dig >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq unbound dnsutils >/dev/null
fi

if command -v systemctl >/dev/null && systemctl list-unit-files unbound.service >/dev/null 2>&1; then
    systemctl disable --now unbound.service >/dev/null 2>&1 || true
fi
if [ -x /etc/init.d/unbound ]; then
    /etc/init.d/unbound stop >/dev/null 2>&1 || true
fi
command -v update-rc.d >/dev/null && update-rc.d unbound disable >/dev/null 2>&1 || true

echo "unbound: $(unbound -V | head -n 1) installed, distro service stopped"
