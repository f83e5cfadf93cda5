#!/usr/bin/env bash
# Builds and starts the whole stack, runs the tests against it, then stops what it started.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
trap '"$ROOT/scripts/stop.sh"' EXIT
"$ROOT/scripts/start.sh"
dotnet test "$ROOT/tests/Security.Tests.csproj" -nologo
