#!/usr/bin/env bash
# Starts the stand-ins on this machine, all on 127.0.0.1:
# - MariaDB holding the Subiekt GT tables (subiekt.sql), database "subiekt", login sa / syrorex;
# - the SyroRex platform server (syrorex_server.py): HTTP on port 8480, and HTTPS on port 443 for
#   the two domains that the document sync names (hosts entry and a self-signed certificate that
#   Mono trusts are set up here);
# - the FTP server (Debian's python3-pyftpdlib) on port 2121, user syrorex / ftp-1001.
# Received files and postbacks go to $SYROREX_STUB_STATE (default /tmp/syrorex-stub). Needs root.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${SYROREX_STUB_STATE:-/tmp/syrorex-stub}
mkdir -p "$state/ftp"

mysqladmin ping >/dev/null 2>&1 || service mariadb start >/dev/null
mysql -e "CREATE DATABASE IF NOT EXISTS subiekt CHARACTER SET utf8mb4;
  CREATE USER IF NOT EXISTS 'sa'@'localhost' IDENTIFIED BY 'syrorex'; CREATE USER IF NOT EXISTS 'sa'@'127.0.0.1' IDENTIFIED BY 'syrorex';
  GRANT ALL ON subiekt.* TO 'sa'@'localhost', 'sa'@'127.0.0.1';"
mysql subiekt < "$here/subiekt.sql"

domains="dev-instance.example warehouse-client.example"
grep -q "dev-instance.example" /etc/hosts || echo "127.0.0.1 $domains" >> /etc/hosts
if [ ! -f "$state/stub.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=dev-instance.example" \
    -addext "subjectAltName=DNS:dev-instance.example,DNS:warehouse-client.example" \
    -keyout "$state/stub.key" -out "$state/stub.crt" 2>/dev/null
  cp "$state/stub.crt" /usr/local/share/ca-certificates/syrorex-stub.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
fi

pkill -f syrorex_server.py || true
pkill -f "pyftpdlib -i 127.0.0.1" || true
nohup /usr/bin/python3 "$here/syrorex_server.py" --state "$state" --cert "$state/stub.crt" --key "$state/stub.key" > "$state/server.log" 2>&1 &
nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -u syrorex -P ftp-1001 -d "$state/ftp" -w > "$state/ftp.log" 2>&1 &
for port in 8480 443 2121; do
  for _ in $(seq 30); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.5; done
done
echo "stand-ins running (state: $state)"
