#!/usr/bin/env bash
# Starts the app (FMDbApp, Program.Main) on this machine under the stand-in host: the stand-in
# account server on loopback, the update feed, the game folders and the host's data in one data
# folder (first argument, default ./.start-data). Stops on Ctrl-C or end of standard input.
# The app runs installed, as Velopack's installer leaves it on macOS: the built app in
# <data>/IxreVia.app/Contents/MacOS with Velopack's sq.version (this build's id and version) and its
# updater (the stand-in stubs/UpdateMac) beside it; Velopack keeps its packages and log under HOME,
# which is <data>/home for the app.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
data="$(mkdir -p "${1:-$root/.start-data}" && cd "${1:-$root/.start-data}" && pwd)"
port="${ACCOUNT_SERVER_PORT:-7210}"
mkdir -p "$data/updates" "$data/game/games" "$data/install" "$data/share"
for project in stubs/AccountServer FMDbApp; do
  dotnet build "$root/$project" -v q -nologo >"$data/build.log" || { cat "$data/build.log"; exit 1; }
done
dotnet run --no-build --project "$root/stubs/AccountServer" -- "http://127.0.0.1:$port" &
server=$!
trap 'kill $server 2>/dev/null; wait $server 2>/dev/null || true' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do kill -0 $server || exit 1; sleep 0.2; done
export IXREVIA_API="http://127.0.0.1:$port" IXREVIA_FACES="http://127.0.0.1:$port"
export IXREVIA_UPDATE_FEED="$data/updates" MAUI_HOST_DATA="$data/host" XDG_DATA_HOME="$data/share"
export FM26TOOLS_FM_USER_FOLDER="$data/game" FM26TOOLS_FM_INSTALL="$data/install"
export HUDDLE_ADDRESS=127.0.0.1
build="$(dotnet msbuild "$root/FMDbApp" -getProperty:Version -getProperty:TargetDir)"
version="$(sed -n 's/.*"Version": "\(.*\)".*/\1/p' <<<"$build")"
out="$(sed -n 's/.*"TargetDir": "\(.*\)".*/\1/p' <<<"$build")"
app="$data/IxreVia.app/Contents/MacOS"
rm -rf "$data/IxreVia.app" && mkdir -p "$app" "$data/home/Library/Logs"
cp -as "$out." "$app/" && rm "$app/FMDbApp" && cp "$out/FMDbApp" "$root/stubs/UpdateMac/UpdateMac" "$app/"
cat >"$app/sq.version" <<EOF
<?xml version="1.0" encoding="utf-8"?>
<package xmlns="http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd">
  <metadata>
    <id>IxreVia</id>
    <version>$version</version>
    <channel>osx</channel>
  </metadata>
</package>
EOF
HOME="$data/home" DOTNET_ROOT="${DOTNET_ROOT:-$(dirname "$(readlink -f "$(command -v dotnet)")")}" "$app/FMDbApp"
