#!/usr/bin/env bash
# Puts the sample user project in place for App.Local:
#   ~/RideProjects/SampleProject, a git work tree on main whose origin is the stand-in's bare repo
#   <gitea root>/sample-org/SampleProject.git (the owner and name in stubs/CloudApi/seed.json), with the sample's files
#   committed and pushed, and its .NET solution restored (no packages: it restores offline).
# Also runs node-tools.sh (this machine's node and npm where App.Local looks for them).
# Usage: samples/setup.sh [gitea root]   (default: stubs/.gitea, the stand-in's default)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
gitea=$(realpath -m "${1:-$here/../stubs/.gitea}")
dest="$HOME/RideProjects/SampleProject"
bare="$gitea/sample-org/SampleProject.git"

bash "$here/node-tools.sh"

export GIT_AUTHOR_NAME="rIDE sample" GIT_AUTHOR_EMAIL="sample@ride.example" GIT_COMMITTER_NAME="rIDE sample" GIT_COMMITTER_EMAIL="sample@ride.example"
[ -d "$bare" ] || git init -q --bare -b main "$bare"
rm -rf "$dest"
mkdir -p "$(dirname "$dest")"
git clone -q "$bare" "$dest" 2>/dev/null
cd "$dest"
git checkout -q -B main
git rm -rq --ignore-unmatch .
cp -r "$here/SampleProject/." .
git add -A
git diff --cached --quiet || { git commit -q -m "Sample project"; git push -q origin main; }
dotnet restore Services/Services.sln >/dev/null
echo "$dest (origin $bare)"
