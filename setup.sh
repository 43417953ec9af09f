#!/usr/bin/env bash
# Installs Mono and MariaDB, starts MariaDB and creates the SkylineConverter database, its login and its schema.
set -e
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
if [ ! -x /usr/bin/mono-service ] || [ ! -x /usr/sbin/mariadbd ]; then
	apt-get update -qq
	apt-get install -y -qq mono-complete mono-4.0-service mariadb-server >/dev/null
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb -e "CREATE DATABASE IF NOT EXISTS SkylineConverter;
	CREATE USER IF NOT EXISTS 'skyline'@'localhost' IDENTIFIED BY 'skyline';
	GRANT ALL ON SkylineConverter.* TO 'skyline'@'localhost';"
mariadb SkylineConverter < src/SkylineConverter.sql
