#!/bin/bash
# Builds the program and the stand-ins, starts them all (start.sh, output in src/App_Data/start.log),
# runs the tests against the started program and stops it.
cd "$(dirname "$0")"
set -e
dotnet build src/WeldaRio.csproj
dotnet build stubs/SqlServer
dotnet publish stubs/N1000RG_Server -o stubs/N1000RG_Server/bin/publish
dotnet build tests/WeldaRio.Tests
mkdir -p src/App_Data
./start.sh > src/App_Data/start.log 2>&1 &
trap 'kill $!; pkill -f /N1000RG_Server/N1000RG_Server.exe' EXIT
for i in $(seq 120); do curl -sf http://127.0.0.1:8080/api/WelmeMex > /dev/null && break; sleep 1; done
dotnet test tests/WeldaRio.Tests --no-build
