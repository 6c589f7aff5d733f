#!/usr/bin/env bash
# Builds and starts the service with its stand-ins (start.sh), then runs the tests over HTTP.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
"$root/start.sh"
dotnet test "$root/tests/ErpReport.Tests" -nologo
