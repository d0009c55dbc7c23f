#!/usr/bin/env bash
# Links this machine's node and npm where Ride.DependencyBootstrapper puts them and App.Local looks for them:
# ~/Tools/node/node-v<version>-linux-x64/bin/{node,npm} (and lib/node_modules). Does nothing when a node is already there.
set -euo pipefail
command -v node >/dev/null || { echo "node is not installed" >&2; exit 1; }
ls "$HOME"/Tools/node/node-v*/bin/node >/dev/null 2>&1 && exit 0
tools="$HOME/Tools/node/node-$(node --version)-linux-x64"
mkdir -p "$tools/bin" "$tools/lib"
ln -sf "$(command -v node)" "$tools/bin/node"
ln -sf "$(command -v npm)" "$tools/bin/npm"
npm_root=$(npm root -g 2>/dev/null || true)
if [ -d "$npm_root" ]; then ln -sfn "$npm_root" "$tools/lib/node_modules"; fi
