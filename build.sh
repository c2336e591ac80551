#!/usr/bin/env bash
# Builds the stand-in host, the plug-in and the start, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test tests/Tests.csproj "$@"
