#!/bin/bash
# Readies this machine's servers for the tests and the start: spamd, the classifier, and slapd,
# standing in for Active Directory (stubs/ldap). It can be run again without harm.
set -e
cd "$(dirname "$0")"

if ! dpkg -s mono-complete spamd slapd ldap-utils >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete spamd slapd ldap-utils
fi

# Mono reads LDAP://RootDSE and LDAP://dc=example,dc=com as host names.
grep -q RootDSE /etc/hosts || echo '127.0.0.1 RootDSE dc=example,dc=com' >> /etc/hosts

# The directory is loaded anew each time; any slapd on port 389 (Debian's own too) gives way.
pkill -x slapd && sleep 1 || true
rm -rf /tmp/backend-slapd
mkdir -p /tmp/backend-slapd
(cd stubs/ldap && slapadd -f slapd.conf -l entries.ldif && slapd -f slapd.conf -h ldap://127.0.0.1:389/)

spamd_answers() {
    exec 3<>/dev/tcp/127.0.0.1/783 || return 1
    printf 'PING SPAMC/1.5\r\n\r\n' >&3
    grep -q PONG <&3
}
if ! spamd_answers 2>/dev/null; then
    spamd -d -L -x --cf='report_safe 0' -i 127.0.0.1:783 -u nobody -r /tmp/backend-spamd.pid -s /tmp/backend-spamd.log
fi

for i in $(seq 60); do
    if spamd_answers 2>/dev/null && ldapsearch -x -H ldap://127.0.0.1:389/ -s base -b '' >/dev/null 2>&1; then
        exit 0
    fi
    sleep 1
done
echo "spamd or slapd did not answer" >&2
exit 1
