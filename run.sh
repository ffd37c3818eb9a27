#!/usr/bin/env bash
# ./run.sh test   installs what is missing, builds, starts the stand-ins and the service, runs the tests, stops both
# ./run.sh start  the same without the tests: serves until Ctrl-C
set -euo pipefail
cd "$(dirname "$0")"

install() {
  local missing=()
  for package in mono-complete wkhtmltopdf mariadb-server; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
  done
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
  fi
}

database() {
  mysqladmin ping --silent 2>/dev/null || service mariadb start
  mysql -e "CREATE DATABASE IF NOT EXISTS idm; CREATE USER IF NOT EXISTS 'idm'@'%' IDENTIFIED BY 'idm'; GRANT ALL ON idm.* TO 'idm'@'%';"
  mysql idm < MELNELIN.IDM.Business/sql/idm.sql
}

wait_port() {
  for _ in $(seq 90); do
    (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 1
  done
  echo "nothing listens on port $1; see .run/*.log" >&2
  return 1
}

stop() {
  for pid in .run/*.pid; do
    [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
    rm -f "$pid"
  done
}

start() {
  mkdir -p .run
  trap stop EXIT
  dotnet stubs/StandIns/bin/Debug/net10.0/StandIns.dll > .run/standins.log 2>&1 &
  echo $! > .run/standins.pid
  (cd IntegratedDocumentManagement/bin/Debug/net48 && exec mono IntegratedDocumentManagement.exe) > .run/service.log 2>&1 &
  echo $! > .run/service.pid
  wait_port 5080 && wait_port 14330 && wait_port 8080
}

install
database
dotnet build BackEnd.slnx
start
case "${1:-}" in
  test) dotnet test tests/IDM.Tests.csproj --no-build ;;
  start) echo "serving on http://127.0.0.1:8080 (stand-ins on :5080, TDS on :14330); Ctrl-C stops"; wait ;;
  *) echo "usage: $0 test|start" >&2; exit 2 ;;
esac
