#!/usr/bin/env bash
# Stand-in for the Active Directory domain controller that ADSync-CGP reads: a real
# Samba AD DC (Debian's samba package) for the domain EXAMPLE.TEST, on 127.0.0.1:389 only,
# readable by anonymous clients (the service binds with no credentials).
# Does nothing when an LDAP server already listens on 127.0.0.1:389.
set -eu
dir=${SAMBA_AD_DIR:-/tmp/adsync-cgp-samba}
pass=${SAMBA_AD_PASSWORD:-Adsync-cgp-2026}
admin="CN=Administrator,CN=Users,DC=example,DC=test"
listening() { (exec 3<>/dev/tcp/127.0.0.1/389) 2>/dev/null; }

if ! listening; then
    if [ ! -f "$dir/etc/smb.conf" ]; then
        samba-tool domain provision --realm=EXAMPLE.TEST --domain=EXAMPLE --server-role=dc \
            --dns-backend=NONE --host-name=dc --option="netbios name=DC" --option="interfaces=lo" \
            --option="bind interfaces only=yes" --adminpass="$pass" --targetdir="$dir" >"$dir.provision.log" 2>&1
        sed -i 's/^\[global\]$/[global]\n\tldap server require strong auth = no/' "$dir/etc/smb.conf"
        fresh=1
    fi
    setsid samba -i -s "$dir/etc/smb.conf" --option="server services=ldap" >"$dir.log" 2>&1 < /dev/null &
    for _ in $(seq 1 120); do listening && break; sleep 0.5; done
    listening || { echo "samba did not start, see $dir.log" >&2; exit 1; }
    if [ -n "${fresh:-}" ]; then
        ldapmodify -x -H ldap://127.0.0.1 -D "$admin" -w "$pass" >/dev/null <<LDIF
dn: CN=Directory Service,CN=Windows NT,CN=Services,CN=Configuration,DC=example,DC=test
changetype: modify
replace: dSHeuristics
dSHeuristics: 0000002
LDIF
        samba-tool dsacl set -H "$dir/private/sam.ldb" --objectdn=DC=example,DC=test \
            --sddl='(A;CI;RPLCLORC;;;AN)' --action=allow >/dev/null
    fi
fi
echo "AD: ldap://127.0.0.1:389 base DC=example,DC=test"
echo "bind: $admin"
echo "password: $pass"
