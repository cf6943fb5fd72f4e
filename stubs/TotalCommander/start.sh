#!/usr/bin/env bash
# Starts TotalAndDroid here: builds it, starts the adb server and the device stand-in (stubs/AndroidDevice) on a port,
# connects them, starts the maker's site stand-in (stubs/MakerSite), then runs the Total Commander stand-in reading
# commands from the terminal.
# Usage: bash stubs/TotalCommander/start.sh [PORT] [DATADIR]
set -e
cd "$(dirname "$0")/../.."
port=${1:-20555}
data=${2:-/tmp/androiddevice-$port}
dotnet build stubs/TotalCommander/TotalCommander.csproj -v q -nologo > /dev/null
dotnet build stubs/AndroidDevice/AndroidDevice.csproj -v q -nologo > /dev/null
dotnet build stubs/MakerSite/MakerSite.csproj -v q -nologo > /dev/null
mono stubs/AndroidDevice/bin/Debug/net48/AndroidDevice.exe "$port" "$data" > /dev/null &
device=$!
# the update check goes to the maker's site: its stand-in (stubs/MakerSite) on a free port, reached through http_proxy
sitelog=$(mktemp)
mono stubs/MakerSite/bin/Debug/net48/MakerSite.exe 0 stubs/MakerSite/site > "$sitelog" &
site=$!
trap 'kill $device $site; rm -f "$sitelog"; adb disconnect 127.0.0.1:$port > /dev/null' EXIT
sleep 1
adb start-server
adb connect "127.0.0.1:$port"
adb -s "127.0.0.1:$port" wait-for-device
until grep -q listening "$sitelog"; do sleep 0.2; done
export http_proxy=http://$(sed -n 's/^listening on //p' "$sitelog")
mono stubs/TotalCommander/bin/Debug/net48/TotalCommander.exe
