#!/usr/bin/env bash
# Starts MariaDB when it is not running, creates PAYMENTSDB, LOGSDB and the service user norvorio, and loads
# database/ (schema, procedures, seed); every step can be re-run. Runs as root.
set -euo pipefail
cd "$(dirname "$0")/../database"
mariadb-admin ping >/dev/null 2>&1 || service mariadb start >/dev/null
for i in $(seq 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS PAYMENTSDB;
CREATE DATABASE IF NOT EXISTS LOGSDB;
CREATE USER IF NOT EXISTS 'norvorio'@'127.0.0.1' IDENTIFIED BY 'norvorio';
CREATE USER IF NOT EXISTS 'norvorio'@'localhost' IDENTIFIED BY 'norvorio';
GRANT ALL ON PAYMENTSDB.* TO 'norvorio'@'127.0.0.1', 'norvorio'@'localhost';
GRANT ALL ON LOGSDB.* TO 'norvorio'@'127.0.0.1', 'norvorio'@'localhost';
SQL
cat schema.sql procedures.sql seed.sql | mariadb PAYMENTSDB
mariadb LOGSDB < logs.sql
