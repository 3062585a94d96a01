#!/usr/bin/env bash
# Installs (Debian packages) and starts what the gateway needs on this machine: PostgreSQL with the
# user and database of src/App.config and src/schema.sql applied, the mosquitto broker on
# 127.0.0.1:1883, and the stand-ins of stubs/: the station's controller (modbus_device.py), the ANA
# service (ana_service.py) and the mail server (smtp_server.py, with its certificate for localhost in
# stubs/run/, trusted through SSL_CERT_FILE=stubs/run/ca-bundle.pem). What already runs is left alone.
set -euo pipefail
cd "$(dirname "$0")/.."
run=stubs/run
mkdir -p "$run/mail"
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" src/App.config; }
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_port() { for _ in $(seq 50); do listening "$1" && return; sleep 0.2; done; echo "nada em 127.0.0.1:$1" >&2; exit 1; }

packages=""
command -v pg_ctlcluster >/dev/null || packages+=" postgresql"
command -v mosquitto >/dev/null || [ -x /usr/sbin/mosquitto ] || packages+=" mosquitto"
command -v mosquitto_pub >/dev/null || packages+=" mosquitto-clients"
command -v openssl >/dev/null || packages+=" openssl"
command -v python3 >/dev/null || packages+=" python3"
if [ -n "$packages" ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $packages
fi

# PostgreSQL, with the user, database and schema of the gateway
read -r version cluster _ status _ <<<"$(pg_lsclusters -h | head -n 1)"
[ "$status" = online ] || pg_ctlcluster "$version" "$cluster" start
user=$(setting dbUser) password=$(setting dbPass) database=$(setting dbName)
psql_admin() { runuser -u postgres -- psql -qAt -v ON_ERROR_STOP=1 -v user="$user" -v password="$password" -v database="$database"; }
psql_admin <<'SQL'
SELECT 'CREATE ROLE ' || quote_ident(:'user') || ' LOGIN PASSWORD ' || quote_literal(:'password')
WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'user') \gexec
SELECT 'CREATE DATABASE ' || quote_ident(:'database') || ' OWNER ' || quote_ident(:'user')
WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = :'database') \gexec
SQL
PGPASSWORD="$password" PGOPTIONS="-c client_min_messages=warning" psql -qX -v ON_ERROR_STOP=1 -h "$(setting dbip)" \
    -U "$user" -d "$database" -f src/schema.sql

# mosquitto broker
if ! listening 1883; then
    printf 'listener 1883 127.0.0.1\nallow_anonymous true\n' >"$run/mosquitto.conf"
    PATH="$PATH:/usr/sbin" mosquitto -d -c "$run/mosquitto.conf"
fi

# stand-in of the station's controller
if ! listening 502; then
    nohup python3 stubs/modbus_device.py >>"$run/modbus_device.log" 2>&1 </dev/null &
fi

# stand-in of the ANA service, on the port of anaUrl
ana_port=$(setting anaUrl | sed -n 's#^https\?://[^/:]*:\([0-9]*\).*#\1#p')
if ! listening "$ana_port"; then
    nohup python3 stubs/ana_service.py --port "$ana_port" --user "$(setting stationUser)" \
        --password "$(setting stationPass)" >>"$run/ana_service.log" 2>&1 </dev/null &
fi

# stand-in of the mail server, with a certificate for localhost made here
if ! listening 587; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost,IP:127.0.0.1 -keyout "$run/smtp.key" -out "$run/smtp.crt" 2>/dev/null
    cat /etc/ssl/certs/ca-certificates.crt "$run/smtp.crt" >"$run/ca-bundle.pem"
    nohup python3 stubs/smtp_server.py --cert "$run/smtp.crt" --key "$run/smtp.key" --maildir "$run/mail" \
        >>"$run/smtp_server.log" 2>&1 </dev/null &
fi

for port in 1883 502 "$ana_port" 587; do wait_port "$port"; done
echo "PostgreSQL, mosquitto e stand-ins prontos (logs em $run/)"
