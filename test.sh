#!/usr/bin/env bash
# Builds everything and runs all the tests against the local servers.
set -e
cd "$(dirname "$0")"
dotnet build GARSATO.CoDesign.slnx -nologo -v q
source stubs/servers.sh
runner=$(find "$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3" -name xunit.console.exe -path '*net48*' | head -1)
status=0
mono "$runner" tests/bin/Debug/net48/GARSATO.CoDesign.Tests.dll -noshadow -noappdomain -parallel none -xml "$STATE/results.xml" "$@" || status=$?
python3 -c "import sys,xml.etree.ElementTree as E; a=E.parse(sys.argv[1]).getroot().find('assembly'); print('%s passed, %s failed, %s skipped' % (a.get('passed'), int(a.get('failed'))+int(a.get('errors')), a.get('skipped')))" "$STATE/results.xml"
exit $status
