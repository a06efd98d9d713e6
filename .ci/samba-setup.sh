#!/usr/bin/env bash
# Starts a Samba server on loopback (127.0.0.1:445) with one share and one user, for the SMB
# file system tests. Safe to run again: it only adds what is missing.
# Share: //127.0.0.1/gateway  user: gateway  password: gateway-smb (override with SMB_USER, SMB_PASSWORD).
set -euo pipefail

SMB_USER="${SMB_USER:-gateway}"
SMB_PASSWORD="${SMB_PASSWORD:-gateway-smb}"
SHARE_DIR=/srv/samba/gateway
CONF=/etc/samba/gateway-smb.conf

if ! command -v smbd >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq samba smbclient >/dev/null
fi

id -u "$SMB_USER" >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin "$SMB_USER"
mkdir -p "$SHARE_DIR"
chown "$SMB_USER" "$SHARE_DIR"

cat > "$CONF" <<CONF
[global]
    server role = standalone server
    interfaces = lo
    bind interfaces only = yes
    smb ports = 445
    disable netbios = yes
    server min protocol = SMB2
    map to guest = never
    load printers = no
    printing = bsd
    printcap name = /dev/null
    log file = /var/log/samba/gateway-smbd.log

[gateway]
    path = $SHARE_DIR
    read only = no
    valid users = $SMB_USER
    force user = $SMB_USER
CONF

# Sets (or resets) the Samba password of the user.
printf '%s\n%s\n' "$SMB_PASSWORD" "$SMB_PASSWORD" | smbpasswd -c "$CONF" -s -a "$SMB_USER" >/dev/null

if ! pgrep -x smbd >/dev/null; then
    smbd -D -s "$CONF"
fi

for _ in $(seq 1 30); do
    if smbclient -s "$CONF" "//127.0.0.1/gateway" -U "$SMB_USER%$SMB_PASSWORD" -m SMB3 -c 'ls' >/dev/null 2>&1; then
        echo "samba: //127.0.0.1/gateway ready"
        exit 0
    fi
    sleep 1
done
echo "samba: share did not come up" >&2
exit 1
