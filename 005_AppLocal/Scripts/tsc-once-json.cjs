// Checks the frontend (the current folder, react-app) once with the TypeScript compiler, emitting nothing, and prints
// ONE line for NodeProcessAccessor.EnsureDependenciesAndTypecheckAsync:
//   {"type":"diagnostics","diagnostics":[{"filePath","line","column","code":"TS2322","category","message"}]}
// Exits 1 without that line when react-app has no TypeScript installed.
'use strict';
const fs = require('fs');
const path = require('path');
const { spawnSync } = require('child_process');

function resolveTsc(cwd) {
  try {
    return require.resolve('typescript/bin/tsc', { paths: [cwd] });
  } catch {
    return null;
  }
}

// Vite's React template checks its sources through tsconfig.app.json; tsconfig.json only references it.
function projectArgs(cwd) {
  return ['-p', fs.existsSync(path.join(cwd, 'tsconfig.app.json')) ? 'tsconfig.app.json' : 'tsconfig.json'];
}

// Reads `tsc --pretty false` output line by line; take() returns the diagnostics seen since the last take().
function createParser(cwd) {
  const withFile = /^(.+?)\((\d+),(\d+)\): (error|warning|message) (TS\d+): (.*)$/;
  const global = /^(error|warning|message) (TS\d+): (.*)$/;
  let list = [];
  let last = null;
  return {
    line(raw) {
      const text = raw.replace(/\x1B\[[0-9;]*[A-Za-z]/g, '');
      let m = withFile.exec(text);
      if (m) {
        last = { filePath: path.resolve(cwd, m[1]), line: +m[2], column: +m[3], code: m[5], category: m[4], message: m[6] };
        list.push(last);
        return true;
      }
      m = global.exec(text);
      if (m) {
        last = { filePath: null, line: null, column: null, code: m[2], category: m[1], message: m[3] };
        list.push(last);
        return true;
      }
      if (last && /^\s+\S/.test(text)) {
        last.message += '\n' + text.trim();
        return true;
      }
      last = null;
      return false;
    },
    take() {
      const out = list;
      list = [];
      last = null;
      return out;
    },
  };
}

function main() {
  const cwd = process.cwd();
  const tsc = resolveTsc(cwd);
  if (!tsc) {
    process.stderr.write(`TypeScript is not installed in ${cwd} (run npm install).\n`);
    process.exit(1);
  }
  const run = spawnSync(process.execPath, [tsc, '--noEmit', '--pretty', 'false', ...projectArgs(cwd)], { cwd, encoding: 'utf8' });
  if (run.error) {
    process.stderr.write(String(run.error) + '\n');
    process.exit(1);
  }
  const parser = createParser(cwd);
  for (const line of `${run.stdout}\n${run.stderr}`.split(/\r?\n/)) parser.line(line);
  process.stdout.write(JSON.stringify({ type: 'diagnostics', diagnostics: parser.take() }) + '\n');
}

module.exports = { resolveTsc, projectArgs, createParser };

if (require.main === module) main();
