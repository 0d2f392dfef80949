#!/usr/bin/env bash
# Lays out the portable folder that Tabkeep.cs expects, with this machine's programs under
# the Windows names the code uses. Usage: stubs/portable.sh [folder, default out]
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "${1:-out}"
out=$(cd "${1:-out}" && pwd)
cd "$root"
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools
dotnet build src/launcher -c Release -o "$out"
cp stubs/billing-service.mjs stubs/open-billing.ps1 "$out"
ln -sfn Tabkeep "$out/Tabkeep.exe"
ln -sfn "$(command -v node)" "$out/node\\node.exe"
ln -sfn "$root/.tools/pwsh" "$out/WindowsPowerShell\\v1.0\\powershell.exe"
