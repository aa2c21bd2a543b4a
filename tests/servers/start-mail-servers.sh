#!/usr/bin/env bash
# Installs (once) and starts the IMAP and SMTP servers the mail tests use, on 127.0.0.1, as root, without systemd:
# Dovecot IMAP on 993 (TLS) and 143, Postfix SMTP on 587 (STARTTLS) and 25; password login, domain dalrolia.test,
# password "secret". Their certificate (localhost / 127.0.0.1) is made once and added to the system's trusted CAs,
# so the app's default account settings (IMAP 993 SSL, SMTP 587 STARTTLS) work against 127.0.0.1.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"

if ! command -v dovecot >/dev/null || ! command -v postfix >/dev/null || [ ! -x /usr/lib/dovecot/lmtp ]; then
  apt-get update -qq
  echo "postfix postfix/main_mailer_type select No configuration" | debconf-set-selections
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postfix dovecot-imapd dovecot-lmtpd >/dev/null
fi

id vmail >/dev/null 2>&1 || useradd --system --home-dir /var/mail/dalrolia --shell /usr/sbin/nologin vmail
install -d -o vmail -g vmail /var/mail/dalrolia

crt=/usr/local/share/ca-certificates/dalrolia-test-mail.crt
if [ ! -s /etc/dovecot/private/dalrolia-mail.key ] || [ ! -s "$crt" ]; then
  install -d -m 700 /etc/dovecot/private
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout /etc/dovecot/private/dalrolia-mail.key -out /etc/dovecot/private/dalrolia-mail.crt 2>/dev/null
  install -m 644 /etc/dovecot/private/dalrolia-mail.crt "$crt"
  update-ca-certificates >/dev/null 2>&1
fi
install -m 644 /etc/dovecot/private/dalrolia-mail.crt /etc/postfix/dalrolia-mail.crt
install -m 600 /etc/dovecot/private/dalrolia-mail.key /etc/postfix/dalrolia-mail.key

install -m 644 "$here/dovecot.conf" /etc/dovecot/dovecot.conf
install -m 644 "$here/main.cf" /etc/postfix/main.cf
install -m 644 "$here/dalrolia-mailboxes" /etc/postfix/dalrolia-mailboxes
postconf -M submission/inet="submission inet n - n - - smtpd"
postconf -F '*/*/chroot = n'

# The daemons get no handle on this script's output, so that whoever reads it sees its end.
if doveadm reload 2>/dev/null; then :; else dovecot </dev/null >/dev/null 2>&1; fi
if postfix status 2>/dev/null; then postfix reload >/dev/null 2>&1; else postfix start </dev/null >/dev/null 2>&1; fi

for port in 993 143 587 25; do
  for i in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    [ "$i" = 50 ] && { echo "mail server on port $port did not start" >&2; exit 1; }
    sleep 0.2
  done
done
echo "mail servers up: IMAP 127.0.0.1:993/143, SMTP 127.0.0.1:587/25 (<name>@dalrolia.test / secret)"
