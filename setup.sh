#!/usr/bin/env bash
# Prepares this machine, as root, for BotWhatsApp: Debian's packages, Firebird with the database made from
# src/schema.sql (SYSDBA's password set to masterkey, as bot-config.ini says), the stand-ins of stubs/ at
# the names that the bot uses, and a display (Xvfb :99 with openbox). Safe to run again.
set -euo pipefail
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
PACOTES="mono-complete libgdiplus firebird3.0-server chromium chromium-driver xvfb openbox libnss3-tools openssl ca-certificates-mono"
if ! dpkg -s $PACOTES >/dev/null 2>&1; then
  apt-get update -q && apt-get install -y -q $PACOTES
fi

/etc/init.d/firebird3.0 start >/dev/null
DADOS=/var/lib/firebird/3.0/data
. /etc/firebird/3.0/SYSDBA.password
if [ "$ISC_PASSWORD" != masterkey ]; then
  printf "create database 'localhost:%s/senha.fdb' user 'SYSDBA' password '%s';\nalter user SYSDBA password 'masterkey';\ndrop database;\n" \
    "$DADOS" "$ISC_PASSWORD" | isql-fb -q
  sed -i 's/^ISC_PASSWORD=.*/ISC_PASSWORD="masterkey"/' /etc/firebird/3.0/SYSDBA.password
fi
if [ ! -e "$DADOS/botwhatsapp.fdb" ]; then
  echo "create database 'localhost:$DADOS/botwhatsapp.fdb' user 'SYSDBA' password 'masterkey' default character set UTF8;" | isql-fb -q
  cat src/schema.sql src/exemplo.sql | isql-fb -q -user SYSDBA -password masterkey "localhost:$DADOS/botwhatsapp.fdb"
fi

grep -q "web.whatsapp.com" /etc/hosts || printf "\n127.0.0.1 web.whatsapp.com updates.example\n" >> /etc/hosts
CERT=/usr/local/share/ca-certificates/botwhatsapp-stubs.crt CHAVE=/etc/ssl/private/botwhatsapp-stubs.key
if [ ! -e "$CERT" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=botwhatsapp-stubs \
    -addext "subjectAltName=DNS:web.whatsapp.com,DNS:updates.example" -keyout "$CHAVE" -out "$CERT" 2>/dev/null
  update-ca-certificates >/dev/null
fi
NSS="sql:$HOME/.pki/nssdb"
mkdir -p "$HOME/.pki/nssdb"
[ -e "$HOME/.pki/nssdb/cert9.db" ] || certutil -N -d "$NSS" --empty-password
certutil -L -d "$NSS" -n botwhatsapp-stubs >/dev/null 2>&1 || certutil -A -d "$NSS" -n botwhatsapp-stubs -t "C,," -i "$CERT"

if ! (exec 3<>/dev/tcp/127.0.0.1/8008) 2>/dev/null; then
  nohup python3 stubs/whatsapp/server.py "$CERT" "$CHAVE" >/tmp/botwhatsapp-stubs.log 2>&1 &
fi
if ! pgrep -f "Xvfb :99" >/dev/null; then
  rm -f /tmp/.X99-lock /tmp/.X11-unix/X99
  nohup Xvfb :99 -screen 0 1366x768x24 >/tmp/botwhatsapp-xvfb.log 2>&1 &
  sleep 1
fi
pgrep -x openbox >/dev/null || DISPLAY=:99 nohup openbox >/tmp/botwhatsapp-openbox.log 2>&1 &
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8008) 2>/dev/null && break; sleep 0.2; done
