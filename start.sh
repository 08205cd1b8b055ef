#!/usr/bin/env bash
# Starts ZenlaNor with what it needs here: builds it, makes the sample database from
# stubs/SqlServer/sample.sql where it is missing, starts the SQL Server stand-in on App.config's
# port, runs ZenlaNor.exe with the arguments given (/silent for a scheduled run) and stops the
# stand-in when the program ends.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/src/ZenlaNor.csproj" -nologo -v q
dotnet build "$here/stubs/SqlServer/SqlServer.csproj" -nologo -v q
config="$here/src/bin/Debug/net48/ZenlaNor.exe.config"
database=$(sed -n 's/.*key="DatabaseName" value="\([^"]*\)".*/\1/p' "$config")
port=$(sed -n 's/.*key="Server" value="[^",]*,\([0-9]*\)".*/\1/p' "$config")
data="$here/stubs/SqlServer/data"
mkdir -p "$data"
[ -f "$data/$database.db" ] || sqlite3 "$data/$database.db" < "$here/stubs/SqlServer/sample.sql"
dotnet "$here/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" "$port" "$data" &
server=$!
trap 'kill $server' EXIT
for try in $(seq 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.2
done
cd "$here/src/bin/Debug/net48"
run=(mono ZenlaNor.exe "$@")
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a "${run[@]}")
MONO_IOMAP=all "${run[@]}"
