#!/usr/bin/env bash
# Starts uTorrentRemote against the stand-ins of this machine: the mail server of mailserver/mailserver.sh, and
# TrackerSites on 127.0.0.1:8080 serving the N.torrent files of the folder $TORRENTS (default: ./served), the program
# reaching it through http_proxy. Arguments go on to the program; torrents land in ./torrents (store_directory).
set -e
here=$(cd "$(dirname "$0")" && pwd)
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$here/../src/App.config"; }
bash "$here/mailserver/mailserver.sh"
dotnet build "$here/.." > /dev/null
dotnet "$here/TrackerSites/bin/Debug/net10.0/TrackerSites.dll" --urls http://127.0.0.1:8080 --torrents "$(realpath "${TORRENTS:-served}")" \
    --rutracker_login "$(setting rutracker_login)" --rutracker_password "$(setting rutracker_password)" \
    --animelayer_login "$(setting animelayer_login)" --animelayer_password "$(setting animelayer_password)" > /dev/null &
trap "kill $!" EXIT
until (echo > /dev/tcp/127.0.0.1/8080) 2> /dev/null; do sleep 0.2; done
http_proxy=http://127.0.0.1:8080 dotnet "$here/../src/bin/Debug/net10.0/uTorrentRemote.dll" "$@"
