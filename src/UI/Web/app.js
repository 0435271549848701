// SollaLin's page: talks to the program only through window.chrome.webview (see Bridge.cs).
// Request {id, method, params}; reply {id, ok, data | error}; events {event, data}.
'use strict';

const pending = new Map();
let nextId = 1;
let state = null;
let lastScan = null;

function call(method, params) {
  const id = nextId++;
  return new Promise((resolve, reject) => {
    pending.set(id, { resolve, reject });
    window.chrome.webview.postMessage({ id, method, params: params || {} });
  });
}

window.chrome.webview.addEventListener('message', e => {
  const m = e.data;
  if (m.event) { onEvent(m.event, m.data); return; }
  const p = pending.get(m.id);
  if (!p) return;
  pending.delete(m.id);
  if (m.ok) p.resolve(m.data);
  else { const err = new Error(m.error.message); err.code = m.error.code; err.body = m.error.body; p.reject(err); }
});

// ---- helpers ----

const $ = id => document.getElementById(id);

function h(tag, attrs, ...children) {
  const el = document.createElement(tag);
  for (const [k, v] of Object.entries(attrs || {})) {
    if (k.startsWith('on')) el.addEventListener(k.slice(2), v);
    else if (v !== false && v != null) el.setAttribute(k, v === true ? '' : v);
  }
  for (const c of children.flat()) if (c != null && c !== false) el.append(c.nodeType ? c : String(c));
  return el;
}

function fill(el, ...children) { el.replaceChildren(...children.flat().filter(c => c != null && c !== false)); }

function size(bytes) {
  const units = ['bytes', 'KB', 'MB', 'GB'];
  let i = 0;
  while (bytes >= 1024 && i < units.length - 1) { bytes /= 1024; i++; }
  return (i ? bytes.toFixed(1) : bytes) + ' ' + units[i];
}

const when = t => t ? new Date(t).toLocaleString() : '';

function notice(title, text, page) {
  const card = h('div', { class: 'card' }, h('strong', {}, title), h('div', {}, text),
    page ? h('a', { href: '#', onclick: ev => { ev.preventDefault(); show(page); card.remove(); } }, 'Open') : null,
    ' ', h('a', { href: '#', onclick: ev => { ev.preventDefault(); card.remove(); } }, 'Dismiss'));
  $('notices').append(card);
  setTimeout(() => card.remove(), 15000);
}

// Every failed call shows the message the program sent.
const fail = err => notice(err.code === 'pro_required' ? 'SollaLin Pro' : 'Something went wrong', err.message, err.code === 'signed_out' ? 'account' : null);

function run(button, work) {
  return async () => {
    if (button) button.disabled = true;
    try { await work(); } catch (err) { fail(err); } finally { if (button) button.disabled = false; }
  };
}

// ---- navigation ----

const loaders = {
  home: loadHome, issues: loadIssues, changes: loadJournal, cleanup: loadCleanup, updates: () => loadUpdates(false),
  breaches: loadBreaches, devices: loadDevices, account: drawAccount, settings: drawSettings,
};

function show(page) {
  if (!$('page-' + page)) return;
  document.querySelectorAll('section').forEach(s => s.classList.toggle('shown', s.id === 'page-' + page));
  document.querySelectorAll('nav a').forEach(a => a.classList.toggle('active', a.dataset.page === page));
  if (loaders[page]) Promise.resolve(loaders[page]()).catch(fail);
}

document.querySelectorAll('nav a').forEach(a => a.addEventListener('click', () => show(a.dataset.page)));

function onEvent(name, data) {
  switch (name) {
    case 'navigate': show(data.to); break;
    case 'notice': notice(data.title, data.text, data.openPage); break;
    case 'session': state = data; drawState(); break;
    case 'command': if (data.action === 'scan') { show('home'); scan(false)(); } break;
    case 'scanProgress': $('scan-progress').textContent = `Checking ${data.name} (${data.done} of ${data.total})`; break;
    case 'scanFinished': if (data) { lastScan = data; drawHome(); drawIssues(); } break;
    case 'updateProgress': $('updates-progress').textContent = `Updating ${data.id} (${data.done + 1} of ${data.total})`; break;
    case 'updateDownload': $('update-info').textContent = `Downloading the update: ${data.percent}%`; break;
  }
}

// ---- account state ----

async function loadState() { state = await call('app.state'); drawState(); }

function drawState() {
  if (!state) return;
  $('who').textContent = state.signedIn ? `${state.user.email} · ${state.isPro ? 'Pro' : 'Free'}` : 'Not signed in';
  drawAccount();
  drawSettings();
}

function drawAccount() {
  if (!state) return;
  $('account-in').hidden = !state.signedIn;
  $('login-form').hidden = state.signedIn;
  if (state.signedIn) {
    $('account-user').textContent = `Signed in as ${state.user.name} (${state.user.email}) on ${state.machine}.`;
    $('account-plan').textContent = `Plan: ${state.isPro ? 'SollaLin Pro' : 'Free'}` +
      (state.expires ? ` · valid until ${when(state.expires)}` : '') + (state.lastRefreshed ? ` · checked ${when(state.lastRefreshed)}` : '');
  }
}

async function login(replaceDeviceId) {
  const params = { email: $('login-email').value, password: $('login-password').value, code: $('login-code').value, replaceDeviceId };
  try {
    state = await call('auth.login', params);
    fill($('login-devices'));
    $('login-code-row').hidden = true;
    drawState();
  } catch (err) {
    if (err.code === 'code_required') $('login-code-row').hidden = false;
    if (err.code === 'device_limit') {
      fill($('login-devices'), h('p', { class: 'error' }, err.message), (err.body.devices || []).map(d =>
        h('div', { class: 'card' }, `${d.name} · last seen ${when(d.last_seen)} `,
          h('button', { class: 'secondary', onclick: () => login(d.id) }, 'Sign out there and use this PC'))));
    } else fail(err);
  }
}

$('login-form').addEventListener('submit', ev => { ev.preventDefault(); login(null); });
$('signup').addEventListener('click', ev => { ev.preventDefault(); call('auth.openSignup', { page: 'signup' }).catch(fail); });
$('forgot').addEventListener('click', ev => { ev.preventDefault(); call('auth.openSignup', { page: 'forgot' }).catch(fail); });
$('account-web').addEventListener('click', run($('account-web'), () => call('auth.openWeb', { target: 'account' })));
$('account-refresh').addEventListener('click', run($('account-refresh'), async () => { state = await call('auth.refresh'); drawState(); }));
$('account-logout').addEventListener('click', run($('account-logout'), async () => { state = await call('auth.logout'); drawState(); }));

// ---- home ----

async function loadHome() {
  lastScan = await call('scan.last');
  drawHome();
  drawHistory(await call('scan.history'));
}

function drawHome() {
  if (!lastScan) return;
  $('score').textContent = lastScan.score;
  const change = lastScan.previousScore == null ? null : lastScan.score - lastScan.previousScore;
  $('score-change').textContent = change == null ? '' : change === 0 ? 'No change since the last scan' : `${change > 0 ? '+' : ''}${change} since the last scan`;
  $('last-scan').textContent = `Last scan ${when(lastScan.finishedAt)} (${lastScan.trigger})`;
  const c = lastScan.counts;
  $('counts').textContent = `${c.critical} critical · ${c.high} high · ${c.medium} medium · ${c.low} low · ${c.passed} passed · ${c.skipped} skipped`;
  const labels = (state && state.categories) || {};
  fill($('categories'), Object.entries(lastScan.categoryScores).map(([id, score]) =>
    h('div', { class: 'card' }, h('div', { class: 'muted' }, labels[id] || id), h('strong', {}, score))));
}

function drawHistory(points) {
  const svg = $('history');
  if (!points.length) { fill(svg); return; }
  const x = i => points.length === 1 ? 300 : i * 600 / (points.length - 1);
  const line = points.map((p, i) => `${x(i)},${115 - p.score * 1.1}`).join(' ');
  svg.innerHTML = `<polyline fill="none" stroke="#7cc4ff" stroke-width="2" points="${line}"></polyline>` +
    points.map((p, i) => `<circle cx="${x(i)}" cy="${115 - p.score * 1.1}" r="3" fill="#7cc4ff"><title>${p.score} · ${when(p.at)}</title></circle>`).join('');
}

function scan(quick, afterFix) {
  return run(null, async () => {
    $('scan').disabled = $('quick-scan').disabled = true;
    $('cancel-scan').hidden = false;
    try {
      lastScan = await call('scan.run', { quick, afterFix });
      drawHome();
      drawIssues();
      drawHistory(await call('scan.history'));
    } finally {
      $('scan').disabled = $('quick-scan').disabled = false;
      $('cancel-scan').hidden = true;
      $('scan-progress').textContent = '';
    }
  });
}

$('scan').addEventListener('click', scan(false));
$('quick-scan').addEventListener('click', scan(true));
$('cancel-scan').addEventListener('click', () => call('scan.cancel').catch(fail));

// ---- issues ----

async function loadIssues() { lastScan = await call('scan.last'); drawIssues(); }

function openLink(link) {
  if (link.startsWith('sollalin:')) show(link.slice('sollalin:'.length));
  else call('open.link', { link }).catch(fail);
}

function drawIssues() {
  if (!lastScan) { fill($('findings'), h('p', { class: 'muted' }, 'Run a scan to see what needs attention.')); return; }
  fill($('findings'), lastScan.findings.map(f => {
    const result = h('div');
    return h('div', { class: 'card' + (f.ignored ? ' ignored' : '') },
      h('div', {}, h('span', { class: 'tag st-' + f.status }, f.status),
        f.status === 'pass' || f.status === 'info' ? null : h('span', { class: 'tag sev-' + f.severity }, f.severity),
        h('strong', {}, f.title), f.points ? h('span', { class: 'muted' }, ` −${f.points} points`) : null),
      h('div', {}, f.summary),
      f.why ? h('div', { class: 'muted' }, f.why) : null,
      f.evidence.length ? h('details', {}, h('summary', {}, 'Details'), h('ul', {}, f.evidence.map(e => h('li', {}, e)))) : null,
      f.fixMode === 'auto' && f.status !== 'pass' && !f.ignored ? h('div', { class: 'row' },
        h('button', { onclick: run(null, async () => {
          const r = await call('fix.apply', { ids: [f.id] });
          const o = r.outcomes[0];
          fill(result, h('p', { class: o && o.ok ? '' : 'error' }, o && o.ok ? 'Fixed.' : (o ? o.error : 'Nothing was changed.')));
          // A rescan lets the finding and the score follow the fix; it redraws this card, so a restart
          // still needed shows as a notice.
          if (o && o.ok) await scan(false, true)();
          if (r.needsRestart) notice('Restart your PC', 'Restart your PC to finish this fix.');
        }) }, f.fixLabel || 'Fix'),
        h('span', { class: 'muted' }, f.fixDescription || '', f.requiresAdmin ? ' (asks for administrator permission)' : '')) : null,
      f.guideSteps.length ? h('details', {}, h('summary', {}, f.fixMode === 'auto' ? 'Or do it yourself' : 'How to fix it'),
        h('ol', {}, f.guideSteps.map(s => h('li', {}, s))),
        f.guideLink ? h('a', { href: '#', onclick: ev => { ev.preventDefault(); openLink(f.guideLink); } }, f.guideLinkLabel || 'Open') : null) : null,
      f.status === 'pass' ? null : h('div', { class: 'row' }, h('button', { class: 'secondary', onclick: run(null, async () => {
        const payload = await call('finding.ignore', { id: f.id, ignore: !f.ignored });
        if (payload) { lastScan = Object.assign(payload, { previousScore: lastScan.previousScore }); drawIssues(); drawHome(); }
      }) }, f.ignored ? 'Unignore' : 'Ignore')),
      result);
  }));
}

// ---- changes ----

async function loadJournal() {
  const entries = await call('fix.journal');
  fill($('journal'), entries.length ? entries.map(e => h('div', { class: 'card' },
    h('strong', {}, e.title), h('div', { class: 'muted' }, `Applied ${when(e.appliedAt)}${e.undoneAt ? ` · undone ${when(e.undoneAt)}` : ''} · ${e.opCount} change(s)`),
    e.canUndo ? h('button', { class: 'secondary', onclick: run(null, async () => { await call('fix.undo', { journalId: e.id }); await loadJournal(); }) }, 'Undo') : null))
    : h('p', { class: 'muted' }, 'SollaLin hasn\'t changed anything yet.'));
}

// ---- cleanup ----

async function loadCleanup() {
  fill($('cleanup-list'), h('p', { class: 'muted' }, 'Looking for files to clean…'));
  const categories = await call('cleanup.analyze');
  fill($('cleanup-list'), categories.map(c => h('label', { class: 'card toggle' },
    h('input', { type: 'checkbox', value: c.id, checked: c.defaultSelected && !c.blocked, disabled: !!c.blocked }),
    ` ${c.title} · ${size(c.bytes)} (${c.files} files)`, h('div', { class: 'muted' }, c.description),
    c.blocked ? h('div', { class: 'error' }, c.blocked) : null)));
}

$('cleanup-analyze').addEventListener('click', run($('cleanup-analyze'), loadCleanup));
$('cleanup-run').addEventListener('click', run($('cleanup-run'), async () => {
  const ids = [...document.querySelectorAll('#cleanup-list input:checked')].map(i => i.value);
  const r = await call('cleanup.run', { ids });
  fill($('cleanup-result'), h('div', { class: 'card' }, `Freed ${size(r.freedBytes)}: ${r.deletedFiles} files deleted, ${r.skippedFiles} skipped because they were in use.`,
    r.messages.map(m => h('div', { class: 'muted' }, m))));
  await loadCleanup();
}));

// ---- updates ----

async function loadUpdates(refresh) {
  fill($('updates-list'), h('p', { class: 'muted' }, 'Asking Windows Package Manager…'));
  const r = await call('updates.list', { refresh });
  if (!r.available) { fill($('updates-list'), h('p', { class: 'muted' }, 'Windows Package Manager (winget) isn\'t available on this PC.')); return; }
  fill($('updates-list'), r.updates.length ? r.updates.map(u => h('label', { class: 'card toggle' },
    h('input', { type: 'checkbox', value: u.id, checked: u.highRisk }),
    ` ${u.name}: ${u.version} → ${u.available}`, u.highRisk ? h('span', { class: 'tag sev-high' }, 'often attacked') : null,
    h('div', { class: 'muted' }, u.id)))
    : h('p', { class: 'muted' }, 'Your apps are up to date.'), h('p', { class: 'muted' }, `Checked ${when(r.checkedAt)}`));
}

$('updates-refresh').addEventListener('click', run($('updates-refresh'), () => loadUpdates(true)));
$('updates-install').addEventListener('click', run($('updates-install'), async () => {
  const ids = [...document.querySelectorAll('#updates-list input:checked')].map(i => i.value);
  const results = await call('updates.install', { ids });
  $('updates-progress').textContent = '';
  fill($('updates-result'), results.map(r => h('div', { class: r.ok ? '' : 'error' }, `${r.id}: ${r.ok ? 'updated' : r.error}`)));
  await loadUpdates(false);
}));

// ---- password, breaches, devices ----

$('password-form').addEventListener('submit', ev => {
  ev.preventDefault();
  run(null, async () => {
    const r = await call('password.check', { password: $('password').value });
    fill($('password-result'), h('div', { class: 'card' }, h('strong', {}, r.label || 'Type a password'), h('div', {}, r.summary),
      r.seenError ? h('div', { class: 'error' }, r.seenError)
        : r.seen ? h('div', { class: 'error' }, `Seen ${r.seen.toLocaleString()} times in data breaches. Don't use it.`)
        : h('div', {}, 'Not found in known data breaches.')));
  })();
});

function drawBreaches(r) {
  fill($('breaches-list'), r.emails.map(e => h('div', { class: 'card' },
    h('strong', {}, `${e.email}: ${e.breach_count} breach${e.breach_count === 1 ? '' : 'es'}`),
    h('ul', {}, (e.breaches || []).map(b => h('li', {}, `${b.name} (${b.date}): ${(b.data_classes || []).join(', ')}`))))));
}

async function loadBreaches() { drawBreaches(await call('breaches.get')); }
$('breaches-check').addEventListener('click', run($('breaches-check'), async () => drawBreaches(await call('breaches.check'))));

async function loadDevices() {
  const r = await call('devices.list');
  fill($('devices-list'), r.devices.map(d => h('div', { class: 'card' },
    h('strong', {}, d.name), d.current ? h('span', { class: 'tag' }, 'this PC') : null,
    h('div', { class: 'muted' }, `Last seen ${when(d.last_seen)}`),
    h('button', { class: 'secondary', onclick: run(null, async () => { await call('devices.revoke', { id: d.id }); await loadDevices(); }) }, 'Sign out this device'))));
}

// ---- settings ----

function drawSettings() {
  if (!state) return;
  const s = state.settings;
  $('set-schedule').value = s.schedule;
  document.querySelectorAll('[data-setting]').forEach(i => { i.checked = s[i.dataset.setting]; });
  $('clear-ignored').textContent = `Clear ignored issues (${s.ignoredCount})`;
  $('clear-ignored').disabled = s.ignoredCount === 0;
  $('version').textContent = `SollaLin ${state.appVersion} on ${state.os}`;
}

async function setSetting(key, value) {
  try { state = await call('settings.set', { key, value }); } catch (err) { fail(err); }
  drawState();
}

$('set-schedule').addEventListener('change', () => setSetting('schedule', $('set-schedule').value));
document.querySelectorAll('[data-setting]').forEach(i => i.addEventListener('change', () => setSetting(i.dataset.setting, i.checked)));
$('clear-ignored').addEventListener('click', () => setSetting('clearIgnored', true));
$('open-logs').addEventListener('click', () => call('open.logs').catch(fail));
$('check-update').addEventListener('click', run($('check-update'), async () => {
  const r = await call('app.checkUpdate');
  $('install-update').hidden = !r.updateAvailable;
  $('update-info').textContent = r.updateAvailable ? `SollaLin ${r.latest.version} is available. ${r.latest.notes || ''}` : `You're on the latest version (${r.current}).`;
}));
$('install-update').addEventListener('click', run($('install-update'), async () => {
  await call('app.installUpdate');
  $('update-info').textContent = 'The installer has started.';
}));

// ---- start ----

loadState().catch(fail);
show('home');
