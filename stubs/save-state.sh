#!/usr/bin/env bash
# Writes service-state.dat as the desktop client does: JSON with AccessToken and AutoConnect, in the
# DPAPI stand-in's format (stubs/native/winhost.c: its marker, then the plain JSON).
# Usage: stubs/save-state.sh TOKEN [true|false]
set -euo pipefail
mkdir -p /usr/share/SyvoTia
printf 'DPAPI-STANDIN\n{"AccessToken":"%s","AutoConnect":%s}' "$1" "${2:-true}" >/usr/share/SyvoTia/service-state.dat
