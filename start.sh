#!/bin/bash
# Starts PostgreSQL (creating ReadingsDb from db/ReadingsDb.sql when missing), the SQL Server stand-in,
# the mail stand-in, installs the node-server stand-in in /N1000RG_Server, then starts the web application
# (fastcgi-mono-server4 behind nginx on 127.0.0.1:8080, in the plants' Italian culture) and serves until stopped.
# Build first: see README.md.
cd "$(dirname "$0")"
PG="Host=127.0.0.1;Username=readings_user;Password=readings;Database=readingsdb"
pg_ctlcluster $(pg_lsclusters -h | head -1 | cut -d' ' -f1,2) start 2>/dev/null
if ! runuser -u postgres -- psql -lqt | grep -qw readingsdb; then
  runuser -u postgres -- psql -q -c "CREATE ROLE readings_user LOGIN PASSWORD 'readings'" -c "CREATE DATABASE readingsdb OWNER readings_user"
  PGPASSWORD=readings psql -q -h 127.0.0.1 -U readings_user -d readingsdb -v ON_ERROR_STOP=1 -f db/ReadingsDb.sql || exit 1
fi
mkdir -p src/App_Data/Readings
rm -rf /N1000RG_Server && cp -r stubs/N1000RG_Server/bin/publish /N1000RG_Server && mv /N1000RG_Server/N1000RG_Server /N1000RG_Server/N1000RG_Server.exe
trap 'kill $(jobs -p) 2>/dev/null' EXIT INT TERM
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$PG" &
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox "$PWD/src/App_Data/Mailbox" &
LANG=it_IT.UTF-8 fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD/" -c "$PWD/nginx.conf" &
wait
