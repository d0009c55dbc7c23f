#!/usr/bin/env bash
# Puts the sample user project in place for App.Local:
#   ~/RideProjects/SampleProject, a git work tree on main whose origin is the stand-in's bare repo
#   <gitea root>/sample-org/SampleProject.git (the owner and name in stubs/CloudApi/seed.json), with the sample's files
#   committed and pushed, and its .NET solution restored (no packages: it restores offline).
# Also links this machine's node and npm where Ride.DependencyBootstrapper puts them (~/Tools/node/node-v<version>/bin),
# which is where App.Local looks for them.
# Usage: samples/setup.sh [gitea root]   (default: stubs/.gitea, the stand-in's default)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
gitea=$(realpath -m "${1:-$here/../stubs/.gitea}")
dest="$HOME/RideProjects/SampleProject"
bare="$gitea/sample-org/SampleProject.git"

if command -v node >/dev/null && ! ls "$HOME"/Tools/node/node-v*/bin/node >/dev/null 2>&1; then
  tools="$HOME/Tools/node/node-$(node --version)-linux-x64"
  mkdir -p "$tools/bin" "$tools/lib"
  ln -sf "$(command -v node)" "$tools/bin/node"
  ln -sf "$(command -v npm)" "$tools/bin/npm"
  npm_root=$(npm root -g 2>/dev/null || true)
  [ -d "$npm_root" ] && ln -sfn "$npm_root" "$tools/lib/node_modules"
fi

export GIT_AUTHOR_NAME="rIDE sample" GIT_AUTHOR_EMAIL="sample@ride.example" GIT_COMMITTER_NAME="rIDE sample" GIT_COMMITTER_EMAIL="sample@ride.example"
[ -d "$bare" ] || git init -q --bare -b main "$bare"
rm -rf "$dest"
mkdir -p "$(dirname "$dest")"
git clone -q "$bare" "$dest" 2>/dev/null
cd "$dest"
git checkout -q -B main
cp -r "$here/SampleProject/." .
git add -A
git commit -q -m "Sample project"
git push -q origin main
dotnet restore Services/Services.sln >/dev/null
echo "$dest (origin $bare)"
