// MailVault web GUI: plain DOM, no libraries. Texts stand in index.html; data comes from /api.
'use strict';
const $ = id => document.getElementById(id);
const pageSize = 50;
let view = null; // { folder: id } or { search: URLSearchParams }
let offset = 0;

async function api(path, options = {}) {
  if (options.method && options.method !== 'GET')
    options.headers = { 'X-MailVault': '1', 'Content-Type': 'application/json', ...options.headers };
  const res = await fetch(path, options);
  if (res.status === 401 && path !== '/api/login') { showLogin(); throw new Error(''); }
  const data = res.status === 204 ? null : await res.json();
  if (!res.ok) throw new Error(data && data.error || res.statusText);
  return data;
}

function showError(e) { $('error').textContent = e.message; }

// Nothing of the previous user stays for the next one to see.
function showLogin() {
  view = null;
  offset = 0;
  $('messages').replaceChildren();
  $('position').textContent = '';
  $('body').src = 'about:blank';
  $('reader').hidden = true;
  $('app').hidden = true;
  $('login').hidden = false;
  $('login').user.focus();
}

async function start() {
  try {
    const me = await api('/api/me');
    $('me').textContent = me.user;
    $('login').hidden = true;
    $('app').hidden = false;
    await loadFolders();
  } catch (e) { showError(e); }
}

async function loadFolders() {
  const nav = $('folders');
  nav.replaceChildren(tree(await api('/api/folders')));
}

function tree(nodes) {
  const ul = document.createElement('ul');
  for (const n of nodes) {
    const li = document.createElement('li');
    const a = document.createElement('a');
    a.textContent = `${n.path || n.name} (${n.count})`;
    a.addEventListener('click', () => {
      document.querySelectorAll('#folders a.selected').forEach(x => x.classList.remove('selected'));
      a.classList.add('selected');
      view = { folder: n.id };
      offset = 0;
      loadList();
    });
    li.append(a);
    if (n.children.length) li.append(tree(n.children));
    ul.append(li);
  }
  return ul;
}

async function loadList() {
  $('error').textContent = '';
  try {
    let data, more;
    if (view.folder !== undefined) {
      data = await api(`/api/folders/${view.folder}/messages?offset=${offset}&limit=${pageSize}`);
      more = offset + data.messages.length < data.total;
      $('position').textContent = data.total ? `${offset + 1}–${offset + data.messages.length} / ${data.total}` : '';
    } else {
      view.search.set('offset', offset);
      view.search.set('limit', pageSize);
      data = await api('/api/search?' + view.search);
      more = data.hasMore;
      $('position').textContent = data.messages.length ? `${offset + 1}–${offset + data.messages.length}` : '';
    }
    $('messages').replaceChildren(...data.messages.map(row));
    $('empty').hidden = data.messages.length > 0;
    $('prev').disabled = offset === 0;
    $('next').disabled = !more;
  } catch (e) { showError(e); }
}

function row(m) {
  const tr = document.createElement('tr');
  const cell = (text, cls) => {
    const td = document.createElement('td');
    td.textContent = text;
    if (cls) td.className = cls;
    tr.append(td);
    return td;
  };
  cell(new Date(m.date).toLocaleString(), 'date');
  const td = cell(m.fromName, 'from');
  td.title = m.fromAddress;
  cell((m.hasAttachments ? '📎 ' : '') + (m.subject || ''));
  tr.addEventListener('click', () => {
    document.querySelectorAll('#messages tr.selected').forEach(x => x.classList.remove('selected'));
    tr.classList.add('selected');
    openMessage(m.id);
  });
  return tr;
}

async function openMessage(id) {
  try {
    const m = await api(`/api/messages/${id}`);
    $('subject').textContent = m.subject;
    for (const key of ['from', 'to', 'cc']) {
      $(key).textContent = m[key];
      $(key).parentElement.hidden = !m[key];
    }
    $('date').textContent = m.date ? new Date(m.date).toLocaleString() : '';
    $('attachments').replaceChildren(...m.attachments.map(a => {
      const link = document.createElement('a');
      link.href = `/api/messages/${id}/attachments/${a.index}`;
      link.download = a.name;
      link.textContent = `📎 ${a.name}`;
      return link;
    }));
    $('eml').href = `/api/messages/${id}/eml`;
    $('body').src = `/api/messages/${id}/body`;
    $('reader').hidden = false;
  } catch (e) { showError(e); }
}

$('login').addEventListener('submit', async ev => {
  ev.preventDefault();
  const f = ev.target;
  $('login-error').textContent = '';
  try {
    await api('/api/login', { method: 'POST', body: JSON.stringify({ user: f.user.value, password: f.password.value }) });
    f.password.value = '';
    await start();
  } catch (e) { $('login-error').textContent = e.message; }
});

$('logout').addEventListener('click', async () => {
  try { await api('/api/logout', { method: 'POST' }); } catch (e) { }
  showLogin();
});

$('search').addEventListener('submit', ev => {
  ev.preventDefault();
  const params = new URLSearchParams(new FormData(ev.target));
  document.querySelectorAll('#folders a.selected').forEach(x => x.classList.remove('selected'));
  view = { search: params };
  offset = 0;
  loadList();
});

$('help-button').addEventListener('click', async () => {
  const help = $('help');
  if (!help.hidden || help.childElementCount) { help.hidden = !help.hidden; return; }
  try {
    const data = await api('/api/search/help');
    for (const e of data.examples) {
      const dt = document.createElement('dt');
      dt.textContent = e.example;
      const dd = document.createElement('dd');
      dd.textContent = e.meaning;
      help.append(dt, dd);
    }
    help.hidden = false;
  } catch (e) { showError(e); }
});

$('prev').addEventListener('click', () => { offset = Math.max(0, offset - pageSize); loadList(); });
$('next').addEventListener('click', () => { offset += pageSize; loadList(); });

start();
