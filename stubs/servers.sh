# Sourced by test.sh and start.sh: starts, on 127.0.0.1, the FTP server (Debian's pyftpdlib), the
# web service replacement (stubs/webservice) and, when there is no display, Xvfb; stops them on exit.
STATE=$(mktemp -d)
mkdir -p "$STATE/ftp"
PIDS=""
stop_servers() { [ -n "$PIDS" ] && kill $PIDS 2>/dev/null; wait 2>/dev/null; rm -rf "$STATE"; }
trap stop_servers EXIT
/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -u codesign -P codesign -d "$STATE/ftp" -w >"$STATE/ftp.log" 2>&1 &
PIDS="$PIDS $!"
/usr/bin/python3 "$(dirname "${BASH_SOURCE[0]}")/webservice/server.py" --port 18080 --ftp-root "$STATE/ftp" >"$STATE/web.log" 2>&1 &
PIDS="$PIDS $!"
if [ -z "$DISPLAY" ]; then
  # Xvfb picks a free display and writes its number once it takes connections.
  Xvfb -displayfd 3 -screen 0 1600x1000x24 3>"$STATE/display" >/dev/null 2>&1 &
  PIDS="$PIDS $!"
  for i in $(seq 50); do [ -s "$STATE/display" ] && break; sleep 0.2; done
  export DISPLAY=:$(cat "$STATE/display")
fi
export MONO_IOMAP=all
for port in 2121 18080; do
  for i in $(seq 50); do (echo >/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
