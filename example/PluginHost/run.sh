#!/usr/bin/env bash
# The start: runs PluginHost in the current folder (the instance's base directory) against the
# stand-ins: the API server on 127.0.0.1 and a local theme repository in place of the one that
# AmpThemesStore clones. Usage: run.sh instance|controller, with `Method {json}` lines on stdin.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$(cd "$here/../.." && pwd)"
# Quiet builds: their output is shown only when one fails.
for project in "$here/PluginHost.csproj" "$root/stubs/StoreApis/StoreApis.csproj"; do
	log="$(dotnet build -nologo -v q "$project" 2>&1)" || { echo "$log" >&2; exit 1; }
done

port=$((20000 + RANDOM % 20000))
base="http://127.0.0.1:$port"
tmp="$(mktemp -d)"
# The catalogue is read on every request, so editing it publishes new versions.
dotnet "$root/stubs/StoreApis/bin/Debug/net8.0/StoreApis.dll" "$base" "$root/stubs/StoreApis/catalogue.json" &
server=$!
trap 'rm -rf "$tmp"; kill $server' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do
	kill -0 $server
	sleep 0.2
done

export SPIGET_API_URL="$base/spiget/v2/" MODRINTH_API_URL="$base/modrinth/v2/" HANGAR_API_URL="$base/hangar/api/v1/"
export CURSEFORGE_API_URL="$base/curseforge/v1/" STEAM_API_URL="$base/steam/"
export CURSEFORGE_API_KEY=stand-in STEAM_WEB_API_KEY=stand-in

# The repository's commit is always the same, so a clone from an earlier start pulls from it.
sh "$root/stubs/AMPThemes/make-repo.sh" "$tmp/AMPThemes"
export GIT_CONFIG_COUNT=1 GIT_CONFIG_KEY_0="url.$tmp/AMPThemes.insteadOf"
export GIT_CONFIG_VALUE_0=https://github.com/CaldaNix/AMPThemes.git

# The store clones into WebRoot/Themes under the current folder, which the panel's install has.
mkdir -p WebRoot/Themes
dotnet "$here/bin/Debug/net8.0/PluginHost.dll" "$@"
