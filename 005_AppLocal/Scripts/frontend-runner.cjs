// Runs the frontend's dev server (`npm run dev` in the current folder, react-app) with a TypeScript watch beside it, for
// NodeProcessAccessor.RunFrontendAsync. It prints one JSON object per line:
//   {"type":"started","url":"http://localhost:5173"}   once the dev server prints its local URL
//   {"type":"vite-error","message":"..."}               when the dev server reports an error
//   {"type":"diagnostics","diagnostics":[...]}           after each TypeScript check (an empty list when there is none)
// and relays every other line of the dev server as it is. It ends with the dev server, with its exit code.
'use strict';
const { spawn } = require('child_process');
const readline = require('readline');
const { resolveTsc, projectArgs, createParser } = require('./tsc-once-json.cjs');

const cwd = process.cwd();
const children = [];

function emit(obj) {
  process.stdout.write(JSON.stringify(obj) + '\n');
}

function strip(s) {
  return s.replace(/\x1B\[[0-9;]*[A-Za-z]/g, '');
}

function run(command, args, onLine) {
  const child = spawn(command, args, { cwd, env: process.env, shell: process.platform === 'win32' });
  children.push(child);
  readline.createInterface({ input: child.stdout }).on('line', onLine);
  readline.createInterface({ input: child.stderr }).on('line', onLine);
  return child;
}

function shutdown(code) {
  for (const child of children) {
    if (child.exitCode === null) child.kill();
  }
  process.exit(code);
}

let started = false;
const dev = run('npm', ['run', 'dev'], (line) => {
  const clean = strip(line);
  if (!started) {
    const m = /Local:\s*(https?:\/\/\S+)/i.exec(clean);
    if (m) {
      started = true;
      emit({ type: 'started', url: m[1].replace(/\/$/, '') });
    }
  }
  if (/\[vite\].*\berror\b|error when starting dev server/i.test(clean)) {
    emit({ type: 'vite-error', message: clean.trim() });
    return;
  }
  process.stdout.write(line + '\n');
});
dev.on('exit', (code) => shutdown(code ?? 1));

const tsc = resolveTsc(cwd);
if (!tsc) {
  process.stdout.write('TypeScript is not installed in react-app: no type check.\n');
  emit({ type: 'diagnostics', diagnostics: [] });
} else {
  const parser = createParser(cwd);
  run(process.execPath, [tsc, '--noEmit', '--watch', '--preserveWatchOutput', '--pretty', 'false', ...projectArgs(cwd)], (line) => {
    if (parser.line(line)) return;
    const clean = strip(line);
    if (/Found \d+ errors?/.test(clean)) {
      emit({ type: 'diagnostics', diagnostics: parser.take() });
      process.stdout.write(clean.trim() + '\n');
    }
  });
}

process.on('SIGTERM', () => shutdown(0));
process.on('SIGINT', () => shutdown(0));
