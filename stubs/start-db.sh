#!/bin/sh
# Stand-in for the Oracle database: starts MariaDB (Oracle mode is set per connection by the
# System.Data.OracleClient stand-in) on loopback where none answers, creates the database and
# user that App.config names, adds to_date, and loads schema.sql.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${WECHART_DB_DIR:-/tmp/wechart-db}
sock="$dir/mysqld.sock"
if ! mysqladmin --socket="$sock" ping >/dev/null 2>&1; then
  mkdir -p "$dir"
  [ -d "$dir/data/mysql" ] || mariadb-install-db --user=root --datadir="$dir/data" >/dev/null
  mariadbd --user=root --datadir="$dir/data" --socket="$sock" --bind-address=127.0.0.1 --port=3307 \
    --pid-file="$dir/mysqld.pid" --log-error="$dir/error.log" >/dev/null 2>&1 &
  for i in $(seq 60); do mysqladmin --socket="$sock" ping >/dev/null 2>&1 && break; sleep 1; done
fi
if ! mariadb --socket="$sock" -uroot -e "use wechart" 2>/dev/null; then
  mariadb --socket="$sock" -uroot <<SQL
create database wechart;
create user if not exists 'wechart'@'127.0.0.1' identified by 'wechart';
grant all on wechart.* to 'wechart'@'127.0.0.1';
use wechart;
create function to_date(s varchar(64), f varchar(64)) returns datetime deterministic
  return str_to_date(s, replace(replace(replace(replace(replace(replace(upper(f),
    'YYYY','%Y'),'MI','%i'),'MM','%m'),'DD','%d'),'HH24','%H'),'SS','%s'));
set sql_mode='ORACLE';
source $here/../src/WeChartDataService/schema.sql
SQL
fi
