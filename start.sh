#!/usr/bin/env bash
# 启动程序及其所需的一切：本机 MariaDB（建库并导入表结构）、IMS 替身（端口与密钥取 App.config），程序退出时关闭替身。
# IMS_SNAPSHOT_SECONDS 设定替身的快照有效秒数（默认 600），便于试快照过期。
set -e
cd "$(dirname "$0")"
bash setup-db.sh
dotnet build -v q -nologo src/Com.Welrivex.Ims.MainForm.csproj
dotnet build -v q -nologo stubs/ims/ImsStub.csproj
config=src/bin/Debug/net48/Com.Welrivex.Ims.MainForm.exe.config
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$config"; }
port=$(setting ImsTokenUrl | sed -n 's#.*:\([0-9]*\)/.*#\1#p')
mono stubs/ims/bin/Debug/net48/ImsStub.exe "$port" "$(setting ImsAppId)" "$(setting ImsAppSecret)" "${IMS_SNAPSHOT_SECONDS:-600}" &
stub=$!
trap 'kill $stub' EXIT
export MONO_IOMAP=all
mono src/bin/Debug/net48/Com.Welrivex.Ims.MainForm.exe
