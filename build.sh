#!/usr/bin/env bash
# Installs what is missing, builds both programs, lays out the stand-ins of stubs/ and runs the tests.
set -e
cd "$(dirname "$0")"
missing=
for package in mono-runtime libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil xvfb xauth gcc python3; do
    dpkg -s "$package" > /dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
dotnet build 001_part
dotnet build 002_part
stubs/layout 002_part/bin/Debug/net48
dotnet test tests
