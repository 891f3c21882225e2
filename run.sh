#!/usr/bin/env bash
# voice_rec's one command.
#   ./run.sh test   installs what the machine lacks, starts MariaDB with the schema, builds, passes the tests
#   ./run.sh start  the same set-up, keeping a database already there, then the stand-ins of stubs/,
#                   a system tray and the program under Mono and Xvfb
set -euo pipefail
cd "$(dirname "$0")"
RUN=/tmp/voice_rec
SOCK=$RUN/mysqld.sock
OUT=src/bin/Debug/net48
mkdir -p "$RUN"

install() {
  local need=() sudo=
  [ "$(id -u)" = 0 ] || sudo=sudo
  command -v mono >/dev/null || need+=(mono-devel)
  [ -e /usr/lib/libgdiplus.so ] || [ -e /usr/lib/libgdiplus.so.0 ] || ls /usr/lib/*/libgdiplus.so* >/dev/null 2>&1 || need+=(libgdiplus)
  command -v xvfb-run >/dev/null || need+=(xvfb xauth)
  command -v mariadbd >/dev/null || need+=(mariadb-server)
  command -v espeak-ng >/dev/null || need+=(espeak-ng)
  command -v sox >/dev/null || need+=(sox)
  command -v cc >/dev/null || need+=(gcc)
  command -v openssl >/dev/null || need+=(openssl)
  command -v trayer >/dev/null || need+=(trayer)
  # The labels are Chinese: without a font that has their glyphs they are drawn as boxes.
  fc-list :lang=zh 2>/dev/null | grep -q . || need+=(fonts-wqy-zenhei)
  [ -e /usr/share/i18n/locales/zh_CN ] || need+=(locales)
  if [ ${#need[@]} -gt 0 ]; then
    $sudo apt-get update -q
    DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -q "${need[@]}"
  fi
  # The device frames count GBK bytes, as Encoding.Default does on a Chinese Windows;
  # under Mono it does so in the zh_CN.GBK locale.
  locale -a | grep -qix zh_CN.gbk || ${sudo:-} localedef -i zh_CN -f GBK zh_CN.GBK
}

database() {
  if ! mariadb-admin --socket="$SOCK" -uroot ping >/dev/null 2>&1; then
    [ -d "$RUN/db/mysql" ] || mariadb-install-db --datadir="$RUN/db" --user="$(whoami)" \
      --auth-root-authentication-method=normal >"$RUN/install-db.log"
    setsid nohup mariadbd --datadir="$RUN/db" --socket="$SOCK" --port=3306 --bind-address=127.0.0.1 \
      --lower-case-table-names=1 --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
      --pid-file="$RUN/mysqld.pid" --log-error="$RUN/mysqld.err" --user="$(whoami)" >/dev/null 2>&1 &
    for _ in $(seq 60); do mariadb-admin --socket="$SOCK" -uroot ping >/dev/null 2>&1 && break; sleep 0.5; done
  fi
  mariadb --socket="$SOCK" -uroot -e "CREATE DATABASE IF NOT EXISTS bzq CHARACTER SET utf8mb4;
    CREATE USER IF NOT EXISTS 'bzq'@'127.0.0.1' IDENTIFIED BY 'bzq'; GRANT ALL ON bzq.* TO 'bzq'@'127.0.0.1';"
  # The tests start from the schema and the sample settings; a start keeps the tables and settings already there.
  # settings: empty when bzq_set is missing (or for the tests), else the count of its rows.
  local settings=
  [ "$1" = test ] || settings=$(mariadb --socket="$SOCK" -uroot bzq -N -e "select count(*) from bzq_set" 2>/dev/null) || true
  [ -n "$settings" ] || mariadb --socket="$SOCK" -uroot bzq < src/db/schema.sql
  [ "${settings:-0}" != 0 ] || mariadb --socket="$SOCK" -uroot bzq < src/db/settings.sql
}

# The web stand-in (stubs/web.py) answers the code's .example addresses as its HTTP proxy;
# files.example's TLS certificate is made here and Mono is told to trust it.
web() {
  pkill -f "stubs/web.py" || true
  rm -rf "$RUN/web"
  cp -r stubs/webdata "$RUN/web"
  if [ ! -f "$RUN/files.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=files.example \
      -addext subjectAltName=DNS:files.example -keyout "$RUN/files.key" -out "$RUN/files.crt" 2>/dev/null
  fi
  cert-sync --quiet --user "$RUN/files.crt"
  PYTHONUTF8=1 setsid nohup python3 stubs/web.py "$RUN/web" 8888 "$RUN/files.crt" "$RUN/files.key" >"$RUN/web.log" 2>&1 &
  export http_proxy=http://127.0.0.1:8888 no_proxy=localhost,127.0.0.1 VOICE_REC_WEB="$RUN/web"
}

install
database "${1:-}"
export LANG=zh_CN.GBK DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_CLI_UI_LANGUAGE=en
case "${1:-}" in
  test)
    pkill -f "stubs/device.py" || true
    dotnet build tests/voice_rec.Tests
    web
    xvfb-run -a dotnet test --no-build tests/voice_rec.Tests
    # What the tests changed (ports moved, rows queued) goes: the next start finds the samples.
    database test
    ;;
  start)
    dotnet build src
    pkill -f "stubs/device.py" || true
    setsid nohup python3 stubs/device.py "$RUN/device.log" >/dev/null 2>&1 &
    web
    cd "$OUT"
    # The tray comes up on the display before the program, so that its icon docks there.
    exec xvfb-run -a sh -c 'trayer --edge bottom --align right --widthtype request --height 32 & sleep 1; exec mono voice_rec.exe'
    ;;
  *) echo "usage: $0 test|start" >&2; exit 2 ;;
esac
