#!/usr/bin/env bash
# Starts the mail server for uTorrentRemote on this machine: Debian's dovecot, configured by dovecot.conf beside this script.
#   mailserver.sh           installs dovecot-imapd when missing and (re)starts dovecot with the mailbox of src/App.config
#   mailserver.sh save FILE puts the mail in FILE into that mailbox, unseen
set -e
here=$(cd "$(dirname "$0")" && pwd)
conf="$here/dovecot.conf"
dir=/tmp/utorrentremote-mail
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$here/../../src/App.config"; }
mailbox=$(setting imap_email)

if [ "$1" = save ]; then
    doveadm -c "$conf" save -u "$mailbox" < "$2"
    exit 0
fi

if ! command -v dovecot > /dev/null; then
    apt-get update
    apt-get install -y dovecot-imapd
fi
doveadm -c "$conf" stop 2> /dev/null || true
mkdir -p "$dir/run"
echo "$mailbox:{PLAIN}$(setting imap_password)::::::" > "$dir/passwd"
chown mail:mail "$dir"
dovecot -c "$conf"
for i in $(seq 50); do
    (echo > /dev/tcp/127.0.0.1/1143) 2> /dev/null && exit 0
    sleep 0.2
done
echo "dovecot did not start; see $dir/dovecot.log" >&2
exit 1
