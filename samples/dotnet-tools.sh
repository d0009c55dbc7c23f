#!/usr/bin/env bash
# Links this machine's dotnet where Ride.DependencyBootstrapper puts it and App.Local's DotnetProcessAccessor looks for it:
# ~/Tools/dotnet (the folder holding the dotnet host). Does nothing when a dotnet is already there.
set -euo pipefail
command -v dotnet >/dev/null || { echo "dotnet is not installed" >&2; exit 1; }
[ -e "$HOME/Tools/dotnet/dotnet" ] && exit 0
mkdir -p "$HOME/Tools"
ln -sfn "$(dirname "$(readlink -f "$(command -v dotnet)")")" "$HOME/Tools/dotnet"
