#!/usr/bin/env bash
# Installs (once) and starts the IMAP and SMTP servers the mail tests use, on 127.0.0.1, as root, without systemd:
# Dovecot IMAP on port 143 and Postfix SMTP on port 25, plain password login, domain dalrolia.test, password "secret".
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"

if ! command -v dovecot >/dev/null || ! command -v postfix >/dev/null || [ ! -x /usr/lib/dovecot/lmtp ]; then
  apt-get update -qq
  echo "postfix postfix/main_mailer_type select No configuration" | debconf-set-selections
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postfix dovecot-imapd dovecot-lmtpd >/dev/null
fi

id vmail >/dev/null 2>&1 || useradd --system --home-dir /var/mail/dalrolia --shell /usr/sbin/nologin vmail
install -d -o vmail -g vmail /var/mail/dalrolia

install -m 644 "$here/dovecot.conf" /etc/dovecot/dovecot.conf
install -m 644 "$here/main.cf" /etc/postfix/main.cf
install -m 644 "$here/dalrolia-mailboxes" /etc/postfix/dalrolia-mailboxes
postconf -F '*/*/chroot = n'

if doveadm reload 2>/dev/null; then :; else dovecot; fi
if postfix status 2>/dev/null; then postfix reload 2>/dev/null; else postfix start 2>/dev/null; fi

for port in 143 25; do
  for i in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    [ "$i" = 50 ] && { echo "mail server on port $port did not start" >&2; exit 1; }
    sleep 0.2
  done
done
echo "mail servers up: IMAP 127.0.0.1:143, SMTP 127.0.0.1:25 (user@dalrolia.test / secret)"
