#!/usr/bin/env bash
# 启动本机 MariaDB（未运行时），建库 ims / ims_test 与用户 ims，并导入 src/imstask.sql。
set -e
cd "$(dirname "$0")"
if ! mysqladmin ping >/dev/null 2>&1; then
    service mariadb start >/dev/null || (mysqld_safe >/dev/null 2>&1 & sleep 5)
fi
for db in ims ims_test; do
    mysql -e "CREATE DATABASE IF NOT EXISTS $db DEFAULT CHARSET utf8mb4;
        CREATE USER IF NOT EXISTS 'ims'@'localhost' IDENTIFIED BY 'ims';
        CREATE USER IF NOT EXISTS 'ims'@'127.0.0.1' IDENTIFIED BY 'ims';
        GRANT ALL ON $db.* TO 'ims'@'localhost';
        GRANT ALL ON $db.* TO 'ims'@'127.0.0.1';"
    mysql "$db" < src/imstask.sql
done
