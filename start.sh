#!/usr/bin/env bash
# Starts the plug-in as a user would: the servers and the login stand-in, then the AutoCAD
# stand-in's host loading the built plug-in; type commands at its prompt (QUIT ends).
# Usage: ./start.sh [drawing.dwg]      (builds everything first, as test.sh does)
set -e
cd "$(dirname "$0")"
dotnet build GARSATO.CoDesign.slnx -nologo -v q
source stubs/servers.sh
mono stubs/Login/bin/Debug/net48/LoginStub.exe src/bin/Debug/net48 >"$STATE/login.log" 2>&1 &
PIDS="$PIDS $!"
mono stubs/AutoCAD/bin/Debug/net48/AcadHost.exe src/bin/Debug/net48/GARSATO.CoDesign.dll "$@"
