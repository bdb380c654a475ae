#!/usr/bin/env bash
# Starts the program here under Mono and Xvfb with the stand-ins of this folder: a scratch working
# directory (Windows paths such as C:\CyreDex\cyredex.ini are plain file names in it), the
# stand-ins on PATH, the licence stand-in on 127.0.0.1:18765, the connect test served on
# 127.0.0.1:18766, and the exe's settings pointed at both.
# Usage: stubs/start.sh          the main window
#        stubs/start.sh /post    the post-install window, over a sample hand-over
set -eu
here=$(cd "$(dirname "$0")" && pwd)
run=$(mktemp -d /tmp/cyredex.XXXX)
cp "$here"/../bin/Release/net48/CyreDex.exe* "$run"/
sed -i -e 's#key="LicenseServer" value="[^"]*"#key="LicenseServer" value="http://127.0.0.1:18765/"#' \
       -e 's#key="ConnectTest" value="[^"]*"#key="ConnectTest" value="http://127.0.0.1:18766/connecttest.txt"#' "$run/CyreDex.exe.config"
# Mono finds PowerShell under the working directory with slashes and starts it with backslashes.
mkdir -p "$run/WindowsPowerShell/v1.0"
ln -s "$here/bin/powershell.exe" "$run/WindowsPowerShell/v1.0/powershell.exe"
ln -s "$here/bin/powershell.exe" "$run/WindowsPowerShell\v1.0\powershell.exe"
mkdir -p "$run/www" && echo "Microsoft Connect Test" > "$run/www/connecttest.txt"
cd "$run"
if [ "${1:-}" = /post ]; then
  mkdir -p 'C:\CyreDex\wifi' 'C:\CyreDex\drivers' driverstore
  printf 'key=LEOF-TEST-0000\r\nhw=\r\nupdate=1\r\n' > 'C:\CyreDex\cyredex.ini'
  echo '"cleanup"' > 'C:\CyreDex\cleanup.ps1'
  echo '<WLANProfile><name>Home</name></WLANProfile>' > 'C:\CyreDex\wifi/Wi-Fi-Home.xml'
  echo '[Version]' > 'C:\CyreDex\drivers/net.inf'
fi
python3 "$here/licserver.py" 18765 "$run/licserver.log" & lic=$!
python3 -m http.server --bind 127.0.0.1 18766 --directory "$run/www" >/dev/null 2>&1 & web=$!
trap 'kill $lic $web 2>/dev/null' EXIT
echo "working directory: $run"
export PATH="$here/bin:$PATH" LANG=ko_KR.UTF-8   # the language of a Korean Windows
# On the display in DISPLAY when one is set, else on a new Xvfb.
if [ -n "${DISPLAY:-}" ]; then mono CyreDex.exe "$@"; else xvfb-run -a -s "-screen 0 1024x800x24" mono CyreDex.exe "$@"; fi
