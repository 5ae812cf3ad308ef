#!/usr/bin/env bash
# Starts the program from bin/ (build first: dotnet build Solvavio.slnx), with the notification
# service stand-in on 127.0.0.1:8642 reached through http_proxy, under Xvfb when there is no display.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
cd "$here/bin"
mono NotificationServer.exe --port 8642 --version "${LATEST_VERSION:-2.0.0.0}" --update-url http://webservices.example/update \
	--trial-image "$here/Solvavio/src/Properties/splash.png" --trial-map "$here/stubs/NotificationServer/trial.spm" \
	--log "$here/bin/error-reports.log" > /dev/null &
server=$!
trap 'kill $server' EXIT
export http_proxy=http://127.0.0.1:8642 MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then mono Solvavio.exe; else xvfb-run -a mono Solvavio.exe; fi
