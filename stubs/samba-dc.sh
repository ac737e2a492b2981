#!/usr/bin/env bash
# Starts the real directory server that stands in for Active Directory here: a Samba AD DC from Debian's
# packages, realm CORP.LOCAL (base DC=corp,DC=local), answering LDAP on 127.0.0.1:389 only. Installs the
# packages when missing, provisions into $SAMBA_DC_DIR (outside the repo) once, starts samba and waits until
# LDAP answers; does nothing when it already answers. Needs root.
set -eu
DIR=${SAMBA_DC_DIR:-/var/tmp/galrivik-dc}
PASSWORD=GalriVik-Dc-2026
answers() { ldapsearch -x -H ldap://127.0.0.1 -D Administrator@corp.local -w "$PASSWORD" -b "" -s base >/dev/null 2>&1; }

command -v ldapsearch >/dev/null 2>&1 && answers && exit 0
if ! command -v samba >/dev/null 2>&1 || ! command -v ldapsearch >/dev/null 2>&1 || [ ! -d /usr/share/samba/setup ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends samba-ad-dc samba-ad-provision ldap-utils >/dev/null
fi
if [ ! -f "$DIR/etc/smb.conf" ]; then
    rm -rf "$DIR"
    mkdir -p "$DIR/run" "$DIR/log"
    samba-tool domain provision -s /dev/null --targetdir="$DIR" --realm=CORP.LOCAL --domain=CORP --server-role=dc \
        --dns-backend=NONE --host-name=dc1 --adminpass="$PASSWORD" >"$DIR/log/provision.log" 2>&1
    sed -i '/^\s*server services\s*=/d' "$DIR/etc/smb.conf"
    sed -i "/^\[global\]/a\\
\tldap server require strong auth = no\\
\tinterfaces = lo\\
\tbind interfaces only = yes\\
\tserver services = ldap\\
\tpid directory = $DIR/run\\
\tlog file = $DIR/log/log.%m" "$DIR/etc/smb.conf"
fi
nohup samba -s "$DIR/etc/smb.conf" -F >"$DIR/log/samba.out" 2>&1 </dev/null &
for _ in $(seq 60); do
    answers && exit 0
    sleep 1
done
echo "samba did not answer on 127.0.0.1:389; see $DIR/log" >&2
exit 1
