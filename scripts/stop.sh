#!/usr/bin/env bash
# Stops what scripts/start.sh started, by the process ids it recorded.
RUN=/tmp/cyvetia-security
for pidfile in "$RUN"/*.pid; do
  [ -f "$pidfile" ] || continue
  kill "$(cat "$pidfile")" 2>/dev/null
  rm -f "$pidfile"
done
exit 0
