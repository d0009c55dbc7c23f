// The frontend call graph of a user's React app, for TypeScriptAnalysisInvoker (App.Local/Engines).
// Called through Jering.Javascript.NodeJS as (callback, srcPath, repoRoot); answers the JSON string
// {"files":[{"file","description","functions":[{"name","description","calls":[{"callee","importSource","location":{"line","character"}}]}]}]}
// file: absolute path. functions: every named function of the file (declarations, `const x = () => ...`, object members,
// JSX handlers such as onClick, hook callbacks such as useEffect), each with the calls made directly in its body.
// callee: "Owner.method" as written; importSource: the absolute path of the module that Owner is imported from
// (relative and "@/" imports resolved), or the package name.
const fs = require('fs');
const path = require('path');
const ts = require('typescript');

const EXTENSIONS = ['.ts', '.tsx', '.js', '.jsx'];

function listSourceFiles(dir) {
  const out = [];
  if (!fs.existsSync(dir)) return out;
  for (const entry of fs.readdirSync(dir, { withFileTypes: true })) {
    const full = path.join(dir, entry.name);
    if (entry.isDirectory()) {
      if (entry.name !== 'node_modules' && !entry.name.startsWith('.')) out.push(...listSourceFiles(full));
    } else if (EXTENSIONS.includes(path.extname(entry.name)) && !entry.name.endsWith('.d.ts')) {
      out.push(full);
    }
  }
  return out;
}

function resolveImport(specifier, fromFile, srcPath) {
  let base;
  if (specifier.startsWith('.')) base = path.resolve(path.dirname(fromFile), specifier);
  else if (specifier.startsWith('@/')) base = path.join(srcPath, specifier.slice(2));
  else return specifier;
  const candidates = [base, ...EXTENSIONS.map(e => base + e), ...EXTENSIONS.map(e => path.join(base, 'index' + e))];
  return candidates.find(c => fs.existsSync(c) && fs.statSync(c).isFile()) || base;
}

function jsDocText(node) {
  const docs = (node.jsDoc || []).map(d => (typeof d.comment === 'string' ? d.comment : ts.getTextOfJSDocComment(d.comment) || ''));
  return docs.join(' ').replace(/\s+/g, ' ').trim();
}

// The name a function-like node is known by, or null when its calls belong to the function around it.
function functionName(node) {
  const p = node.parent;
  if ((ts.isFunctionDeclaration(node) || ts.isMethodDeclaration(node)) && node.name) return node.name.getText();
  if (!ts.isArrowFunction(node) && !ts.isFunctionExpression(node)) return null;
  if (ts.isVariableDeclaration(p) && ts.isIdentifier(p.name)) return p.name.text;
  if (ts.isPropertyAssignment(p) || ts.isPropertyDeclaration(p)) return p.name.getText();
  if (ts.isJsxExpression(p) && ts.isJsxAttribute(p.parent)) return p.parent.name.getText();
  if (ts.isCallExpression(p) && ts.isIdentifier(p.expression) && /^use[A-Z]/.test(p.expression.text)) {
    // const onSave = useCallback(() => ...) is onSave; a bare useEffect(() => ...) is useEffect
    return ts.isVariableDeclaration(p.parent) && ts.isIdentifier(p.parent.name) ? p.parent.name.text : p.expression.text;
  }
  return null;
}

function docNode(node) {
  // JSDoc sits on the statement: function declarations and methods carry it, `const x = ...` has it on the VariableStatement.
  let n = node;
  while (n && !(n.jsDoc && n.jsDoc.length) && (ts.isVariableDeclaration(n.parent) || ts.isVariableDeclarationList(n.parent) ||
         ts.isVariableStatement(n.parent) || ts.isPropertyAssignment(n.parent) || ts.isExportAssignment(n.parent))) n = n.parent;
  return n && n.jsDoc ? n : node;
}

function analyzeFile(file, srcPath) {
  const text = fs.readFileSync(file, 'utf8');
  const kind = file.endsWith('x') ? ts.ScriptKind.TSX : ts.ScriptKind.TS;
  const sf = ts.createSourceFile(file, text, ts.ScriptTarget.Latest, true, kind);

  const imports = new Map(); // local name -> resolved import source
  for (const st of sf.statements) {
    if (!ts.isImportDeclaration(st) || !st.importClause) continue;
    const source = resolveImport(st.moduleSpecifier.text, file, srcPath);
    const clause = st.importClause;
    if (clause.name) imports.set(clause.name.text, source);
    const nb = clause.namedBindings;
    if (nb && ts.isNamespaceImport(nb)) imports.set(nb.name.text, source);
    if (nb && ts.isNamedImports(nb)) nb.elements.forEach(el => imports.set(el.name.text, source));
  }

  const functions = [];
  const visit = (node, current) => {
    const name = ts.isFunctionLike(node) ? functionName(node) : null;
    if (name) {
      current = { name, description: jsDocText(docNode(node)), calls: [] };
      functions.push(current);
    }
    if (current && ts.isCallExpression(node) && ts.isPropertyAccessExpression(node.expression)) {
      // Owner.method(...) and Owner.a.method(...); in a chain such as X.load().then(...) only the inner call is the owner's
      let owner = node.expression;
      while (ts.isPropertyAccessExpression(owner)) owner = owner.expression;
      const callee = node.expression.getText(sf).replace(/\s+/g, '').replace(/\?\./g, '.');
      const pos = sf.getLineAndCharacterOfPosition(node.getStart(sf));
      if (ts.isIdentifier(owner) || owner.kind === ts.SyntaxKind.ThisKeyword) current.calls.push({
        callee,
        importSource: ts.isIdentifier(owner) && imports.has(owner.text) ? imports.get(owner.text) : null,
        location: { line: pos.line + 1, character: pos.character + 1 }
      });
    }
    ts.forEachChild(node, child => visit(child, current));
  };
  visit(sf, null);

  const ownName = path.basename(file, path.extname(file));
  const own = functions.find(f => f.name === ownName);
  const leading = (ts.getLeadingCommentRanges(text, 0) || []).map(r => text.slice(r.pos, r.end)).find(c => c.startsWith('/**'));
  const description = (own && own.description) ||
    (leading ? leading.replace(/^\/\*\*|\*\/$/g, '').replace(/^\s*\*/gm, '').replace(/\s+/g, ' ').trim() : '');
  return { file, description, functions };
}

module.exports = (callback, srcPath, repoRoot) => {
  try {
    const files = listSourceFiles(srcPath).map(f => analyzeFile(f, srcPath));
    callback(null, JSON.stringify({ files }));
  } catch (err) {
    callback(err, null);
  }
};
