#!/usr/bin/env bash
# Builds Dataglot and runs its tests. Installs what is missing of Mono, MariaDB and the ODBC
# driver, starts MariaDB, creates the test database and user, builds the SQL Server stand-in.
set -euo pipefail
cd "$(dirname "$0")"

missing=()
for package in mono-complete mariadb-server unixodbc odbc-mariadb; do
	dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
apt-get update
if [ ${#missing[@]} -gt 0 ]; then
	DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

if ! mysqladmin ping --silent >/dev/null 2>&1; then
	service mariadb start
fi
mysql -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS dataglot_test;
CREATE USER IF NOT EXISTS 'dataglot'@'127.0.0.1' IDENTIFIED BY 'dataglot';
CREATE USER IF NOT EXISTS 'dataglot'@'localhost' IDENTIFIED BY 'dataglot';
GRANT ALL ON dataglot_test.* TO 'dataglot'@'127.0.0.1';
GRANT ALL ON dataglot_test.* TO 'dataglot'@'localhost';
SQL

dotnet build stubs/SqlServer/SqlServer.csproj
dotnet test tests/Dataglot.Tests
