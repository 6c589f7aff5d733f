#!/usr/bin/env bash
# Starts the service on http://127.0.0.1:8080 (run as root): installs the Debian packages that are
# missing, builds, loads the stand-in database (stubs/erp-db) into PostgreSQL, starts the NAVER WORKS
# stand-in (stubs/NaverWorks) on 127.0.0.1:8090, then mod-mono-server4 and Apache (host/apache.conf).
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
export ERP_RUN=${ERP_RUN:-/tmp/erp-report}

missing=()
for package in apache2 libapache2-mod-mono mono-apache-server4 libmono-system-web-mvc3.0-cil postgresql; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
fi

dotnet build "$root/src" -nologo -v q
dotnet build "$root/stubs/NaverWorks" -nologo -v q -o "$root/stubs/NaverWorks/bin"

# What a previous start left running.
service apache2 stop >/dev/null 2>&1 || true
for pidfile in "$ERP_RUN"/*.pid; do
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
    rm -f "$pidfile"
done
sleep 1
rm -rf "$ERP_RUN" && mkdir -p "$ERP_RUN" && chmod 755 "$ERP_RUN"

service postgresql start
PGOPTIONS='-c client_min_messages=warning' su postgres -c "psql -q" < "$root/stubs/erp-db/schema.sql"

nohup dotnet "$root/stubs/NaverWorks/bin/NaverWorks.dll" --urls http://127.0.0.1:8090 \
    --data "$ERP_RUN/naverworks.json" --messages "$ERP_RUN/naverworks-messages.jsonl" \
    > "$ERP_RUN/naverworks.log" 2>&1 &
echo $! > "$ERP_RUN/naverworks.pid"

# The socket is made writable for Apache's user, www-data.
(umask 000; nohup mod-mono-server4 --filename="$ERP_RUN/mono.sock" --applications="/:$root/src" --nonstop \
    > "$ERP_RUN/mono.log" 2>&1 & echo $! > "$ERP_RUN/mono.pid")
apache2 -f "$root/host/apache.conf" -k start > "$ERP_RUN/apache-start.log" 2>&1 || { cat "$ERP_RUN/apache-start.log" >&2; exit 1; }

# The first request starts the application; without an API_KEY it answers 401.
for _ in $(seq 120); do
    code=$(curl -s -o /dev/null -w '%{http_code}' -X POST -H 'Content-Length: 0' http://127.0.0.1:8080/sms/smsConfirm || true)
    [ "$code" = 401 ] && { echo "started on http://127.0.0.1:8080"; exit 0; }
    sleep 1
done
echo "the service did not start; see $ERP_RUN/*.log" >&2
exit 1
