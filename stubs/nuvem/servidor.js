// Stand-in for the Google services that PrintDude's Nuvem calls and that can't run here, and for
// the PrintDude site:
//  - Cloud Firestore (127.0.0.1:8181): create a document, :runQuery, delete;
//  - Cloud Storage for Firebase (127.0.0.1:9198): upload, download, delete an object;
//  - the site (PRINTDUDE_SITE, http://127.0.0.1:8787 by default): /printdude/app signs a Google
//    test account into the Firebase Auth emulator and sends the browser back to the program's
//    loopback address; /printdude/p/{id} shows a print; /printdude/versao and
//    /printdude/baixar/{file} serve the newest version (from PRINTDUDE_ATUALIZACOES).
// Everything is stored for real under PRINTDUDE_NUVEM_DADOS, and each call checks that the bearer
// token's user (an ID token of the Auth emulator) owns what it touches.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const PROJETO = 'seu-projeto';
const AUTH = process.env.PRINTDUDE_AUTH || 'http://127.0.0.1:9099';
const SITE = new URL(process.env.PRINTDUDE_SITE || 'http://127.0.0.1:8787');
const DADOS = process.env.PRINTDUDE_NUVEM_DADOS || path.join(__dirname, '..', '..', '.servicos', 'nuvem');
const ATUALIZACOES = process.env.PRINTDUDE_ATUALIZACOES || path.join(DADOS, 'atualizacoes');
const DOCS = path.join(DADOS, 'docs.json');
const OBJETOS = path.join(DADOS, 'objetos');
const RAIZ = `/v1/projects/${PROJETO}/databases/(default)/documents`;
const GOOGLE = { sub: '100000000000000000042', email: 'teste.google@printdude.example', name: 'Conta Google de Teste' };

fs.mkdirSync(OBJETOS, { recursive: true });
let docs = fs.existsSync(DOCS) ? JSON.parse(fs.readFileSync(DOCS, 'utf8')) : {};
const gravarDocs = () => fs.writeFileSync(DOCS, JSON.stringify(docs));
const arquivoDe = (nome) => path.join(OBJETOS, encodeURIComponent(nome));

function responder(res, status, corpo, tipo = 'application/json') {
  const dados = Buffer.isBuffer(corpo) ? corpo : Buffer.from(typeof corpo === 'string' ? corpo : JSON.stringify(corpo));
  res.writeHead(status, { 'Content-Type': tipo, 'Content-Length': dados.length });
  res.end(dados);
}
const erro = (res, status, mensagem) => responder(res, status, { error: { code: status, message: mensagem, status: mensagem } });

function ler(req) {
  return new Promise((ok, falha) => {
    const partes = [];
    req.on('data', (p) => partes.push(p));
    req.on('end', () => ok(Buffer.concat(partes)));
    req.on('error', falha);
  });
}

// The user of an Auth emulator ID token (unsigned JWT), or null when missing, expired or not ours.
function usuario(req) {
  const m = /^Bearer (.+)$/.exec(req.headers.authorization || '');
  if (!m) return null;
  try {
    const carga = JSON.parse(Buffer.from(m[1].split('.')[1], 'base64url').toString('utf8'));
    if (carga.aud !== PROJETO || carga.exp * 1000 < Date.now()) return null;
    return carga.user_id || carga.sub || null;
  } catch { return null; }
}

// A Firestore value as something that compares: timestamps as milliseconds, integers as numbers.
function comparavel(v) {
  if (!v) return null;
  if ('timestampValue' in v) return Date.parse(v.timestampValue);
  if ('integerValue' in v) return Number(v.integerValue);
  if ('doubleValue' in v) return v.doubleValue;
  if ('booleanValue' in v) return v.booleanValue;
  if ('stringValue' in v) return v.stringValue;
  return null;
}

const OPERADORES = {
  EQUAL: (a, b) => a === b, NOT_EQUAL: (a, b) => a !== b, LESS_THAN: (a, b) => a < b,
  LESS_THAN_OR_EQUAL: (a, b) => a <= b, GREATER_THAN: (a, b) => a > b, GREATER_THAN_OR_EQUAL: (a, b) => a >= b,
};

function filtros(where) {
  if (!where) return [];
  if (where.fieldFilter) return [where.fieldFilter];
  if (where.compositeFilter && where.compositeFilter.op === 'AND') return where.compositeFilter.filters.flatMap(filtros);
  throw new Error('filtro não suportado');
}

async function firestore(req, res, url) {
  const uid = usuario(req);
  if (!uid) return erro(res, 401, 'UNAUTHENTICATED');
  const caminho = decodeURIComponent(url.pathname);
  if (req.method === 'POST' && caminho === RAIZ + ':runQuery') {
    const q = JSON.parse((await ler(req)).toString('utf8')).structuredQuery;
    const colecao = q.from[0].collectionId;
    const fs_ = filtros(q.where);
    // Rule: a query must ask only for the caller's own documents.
    if (!fs_.some((f) => f.field.fieldPath === 'dono' && f.op === 'EQUAL' && f.value.stringValue === uid))
      return erro(res, 403, 'PERMISSION_DENIED');
    let lista = Object.entries(docs)
      .filter(([k]) => k.startsWith(colecao + '/') && k.split('/').length === 2)
      .map(([, d]) => d)
      .filter((d) => fs_.every((f) => OPERADORES[f.op](comparavel(d.fields[f.field.fieldPath]), comparavel(f.value))));
    for (const o of [...(q.orderBy || [])].reverse()) {
      const s = o.direction === 'DESCENDING' ? -1 : 1;
      lista.sort((a, b) => {
        const x = comparavel(a.fields[o.field.fieldPath]), y = comparavel(b.fields[o.field.fieldPath]);
        return x < y ? -s : x > y ? s : 0;
      });
    }
    if (q.limit) lista = lista.slice(0, q.limit);
    const agora = new Date().toISOString();
    return responder(res, 200, lista.length ? lista.map((document) => ({ document, readTime: agora })) : [{ readTime: agora }]);
  }
  const m = new RegExp('^' + RAIZ.replace(/[()]/g, '\\$&') + '/([^/]+)(?:/([^/]+))?$').exec(caminho);
  if (!m) return erro(res, 404, 'NOT_FOUND');
  const [, colecao, idNoCaminho] = m;
  if (req.method === 'POST' && !idNoCaminho) {
    const corpo = JSON.parse((await ler(req)).toString('utf8'));
    const id = url.searchParams.get('documentId') || crypto.randomBytes(15).toString('base64url');
    const chave = colecao + '/' + id;
    if (!corpo.fields || !corpo.fields.dono || corpo.fields.dono.stringValue !== uid) return erro(res, 403, 'PERMISSION_DENIED');
    if (docs[chave]) return erro(res, 409, 'ALREADY_EXISTS');
    const agora = new Date().toISOString();
    docs[chave] = { name: `projects/${PROJETO}/databases/(default)/documents/${chave}`, fields: corpo.fields, createTime: agora, updateTime: agora };
    gravarDocs();
    return responder(res, 200, docs[chave]);
  }
  if (req.method === 'DELETE' && idNoCaminho) {
    const chave = colecao + '/' + idNoCaminho;
    if (docs[chave]) {
      if (docs[chave].fields.dono.stringValue !== uid) return erro(res, 403, 'PERMISSION_DENIED');
      delete docs[chave];
      gravarDocs();
    }
    return responder(res, 200, {});
  }
  return erro(res, 405, 'METHOD_NOT_ALLOWED');
}

async function storage(req, res, url) {
  const m = /^\/v0\/b\/([^/]+)\/o(?:\/(.+))?$/.exec(url.pathname);
  if (!m) return erro(res, 404, 'NOT_FOUND');
  const nome = m[2] ? decodeURIComponent(m[2]) : url.searchParams.get('name');
  if (!nome) return erro(res, 400, 'nome faltando');
  const arq = arquivoDe(nome);
  if (req.method === 'GET') {
    // Reading is public: whoever has the link sees the print.
    if (!fs.existsSync(arq)) return erro(res, 404, 'NOT_FOUND');
    const meta = JSON.parse(fs.readFileSync(arq + '.json', 'utf8'));
    return url.searchParams.get('alt') === 'media' ? responder(res, 200, fs.readFileSync(arq), meta.contentType) : responder(res, 200, meta);
  }
  const uid = usuario(req);
  if (!uid) return erro(res, 401, 'UNAUTHENTICATED');
  // Rule: each user writes and deletes only under prints/{uid}/.
  if (!nome.startsWith(`prints/${uid}/`)) return erro(res, 403, 'PERMISSION_DENIED');
  if (req.method === 'POST') {
    const dados = await ler(req);
    const meta = {
      name: nome, bucket: m[1], contentType: req.headers['content-type'] || 'application/octet-stream',
      size: String(dados.length), timeCreated: new Date().toISOString(), downloadTokens: crypto.randomUUID(),
    };
    fs.writeFileSync(arq, dados);
    fs.writeFileSync(arq + '.json', JSON.stringify(meta));
    return responder(res, 200, meta);
  }
  if (req.method === 'DELETE') {
    if (!fs.existsSync(arq)) return erro(res, 404, 'NOT_FOUND');
    fs.rmSync(arq);
    fs.rmSync(arq + '.json');
    res.writeHead(204);
    return res.end();
  }
  return erro(res, 405, 'METHOD_NOT_ALLOWED');
}

const esc = (s) => String(s).replace(/[&<>"]/g, (c) => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' })[c]);

async function site(req, res, url) {
  if (url.pathname === '/printdude/app') {
    const porta = Number(url.searchParams.get('porta')), estado = url.searchParams.get('estado') || '';
    if (!porta) return responder(res, 400, 'porta faltando', 'text/plain');
    const r = await fetch(`${AUTH}/identitytoolkit.googleapis.com/v1/accounts:signInWithIdp?key=emulador`, {
      method: 'POST', headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({
        postBody: 'id_token=' + encodeURIComponent(JSON.stringify(GOOGLE)) + '&providerId=google.com',
        requestUri: 'http://localhost', returnSecureToken: true, returnIdpCredential: true,
      }),
    });
    const conta = await r.json();
    if (!r.ok) return responder(res, 502, 'o emulador de Auth recusou: ' + JSON.stringify(conta), 'text/plain');
    res.writeHead(302, { Location: `http://127.0.0.1:${porta}/conectar?estado=${encodeURIComponent(estado)}&token=${encodeURIComponent(conta.refreshToken)}` });
    return res.end();
  }
  let m = /^\/printdude\/p\/([A-Za-z0-9_-]+)(\/imagem)?$/.exec(url.pathname);
  if (m) {
    const doc = docs['prints/' + m[1]];
    if (!doc) return responder(res, 404, 'Essa print não existe (ou já foi apagada).', 'text/plain; charset=utf-8');
    const caminho = doc.fields.caminho.stringValue;
    if (m[2]) return responder(res, 200, fs.readFileSync(arquivoDe(caminho)), doc.fields.tipo.stringValue);
    const legenda = doc.fields.legenda ? doc.fields.legenda.stringValue : '';
    return responder(res, 200, `<!doctype html><html lang="pt-BR"><meta charset="utf-8"><title>PrintDude</title>
<body style="background:#0D0117;color:#ECDBF3;font-family:sans-serif;text-align:center">
<img src="/printdude/p/${m[1]}/imagem" alt="print" style="max-width:95vw"><p>${esc(legenda)}</p></body></html>`, 'text/html; charset=utf-8');
  }
  if (url.pathname === '/printdude/versao') {
    const arq = path.join(ATUALIZACOES, 'versao.json');
    return fs.existsSync(arq) ? responder(res, 200, fs.readFileSync(arq)) : erro(res, 404, 'NOT_FOUND');
  }
  m = /^\/printdude\/baixar\/([A-Za-z0-9._-]+)$/.exec(url.pathname);
  if (m && fs.existsSync(path.join(ATUALIZACOES, m[1]))) return responder(res, 200, fs.readFileSync(path.join(ATUALIZACOES, m[1])), 'application/octet-stream');
  return responder(res, 404, 'não achei', 'text/plain; charset=utf-8');
}

for (const [porta, servico] of [[8181, firestore], [9198, storage], [Number(SITE.port) || 80, site]]) {
  http.createServer(async (req, res) => {
    try { await servico(req, res, new URL(req.url, 'http://127.0.0.1')); }
    catch (e) { erro(res, 500, String(e && e.message || e)); }
  }).listen(porta, '127.0.0.1', () => console.log('ouvindo em 127.0.0.1:' + porta));
}
