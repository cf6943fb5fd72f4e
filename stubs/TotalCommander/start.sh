#!/usr/bin/env bash
# Starts TotalAndDroid here: builds it, starts the adb server and the device stand-in (stubs/AndroidDevice) on a port,
# connects them, then runs the Total Commander stand-in reading commands from the terminal.
# Usage: bash stubs/TotalCommander/start.sh [PORT] [DATADIR]
set -e
cd "$(dirname "$0")/../.."
port=${1:-20555}
data=${2:-/tmp/androiddevice-$port}
dotnet build stubs/TotalCommander/TotalCommander.csproj -v q -nologo > /dev/null
dotnet build stubs/AndroidDevice/AndroidDevice.csproj -v q -nologo > /dev/null
mono stubs/AndroidDevice/bin/Debug/net48/AndroidDevice.exe "$port" "$data" > /dev/null &
device=$!
trap 'kill $device; adb disconnect 127.0.0.1:$port > /dev/null' EXIT
sleep 1
adb start-server
adb connect "127.0.0.1:$port"
adb -s "127.0.0.1:$port" wait-for-device
# the update check goes to the maker's site; here it is pointed at this machine (nothing answers there)
export http_proxy=${http_proxy:-http://127.0.0.1:9}
mono stubs/TotalCommander/bin/Debug/net48/TotalCommander.exe
