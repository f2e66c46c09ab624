'use strict';
// Crew window: plain JavaScript, hash routes, every call goes to the local /api with the per-run token.
const TOKEN = document.querySelector('meta[name="hr-token"]').content;
const $hdr = document.getElementById('hdr'), $main = document.getElementById('main');
let session = null, company = null, timer = null, prefill = null, flash = null;

function h(tag, attrs, ...kids) {
  const e = document.createElement(tag);
  for (const [k, v] of Object.entries(attrs || {})) {
    if (v == null || v === false) continue;
    if (k.startsWith('on')) e.addEventListener(k.slice(2), v);
    else if (k in e && k !== 'list') e[k] = v; else e.setAttribute(k, v);
  }
  for (const c of kids.flat(Infinity)) if (c != null && c !== false && c !== '') e.append(c instanceof Node ? c : String(c));
  return e;
}
const put = (el, ...kids) => el.replaceChildren(...kids.flat(Infinity).filter(c => c != null && c !== false && c !== ''));
const fld = (label, input) => h('label', {}, label + ' ', input);
const vals = f => Object.fromEntries(new FormData(f));
const tm = v => v ? new Date(v).toLocaleString() : '';
const can = p => !!(session && session.me && (session.me.permissions || []).includes(p));
function fmt(v) {
  if (v == null) return '';
  if (typeof v === 'number') return String(+v.toFixed(Math.abs(v) >= 1000 ? 0 : 4));
  if (typeof v === 'boolean') return v ? 'yes' : 'no';
  if (Array.isArray(v) && v.every(x => typeof x !== 'object')) return v.join(', ');
  return typeof v === 'object' ? JSON.stringify(v) : String(v);
}
function kv(obj, labels) {
  return h('table', {}, Object.entries(obj || {}).map(([k, v]) => h('tr', {}, h('th', {}, (labels && labels[k]) || k), h('td', {}, fmt(v)))));
}
function table(rows, cols) {
  if (!rows || !rows.length) return h('p', {}, '(none)');
  return h('table', {}, h('tr', {}, cols.map(c => h('th', {}, c[0]))),
    rows.map(r => h('tr', {}, cols.map(c => h('td', {}, typeof c[1] === 'function' ? c[1](r) : fmt(r[c[1]]))))));
}

// Output box of a screen: the error text of the last call, and its JSON.
function out() {
  const o = h('div', {class: 'out'});
  o.err = o.appendChild(h('div', {class: 'err'}));
  o.sum = h('summary', {}, 'JSON');
  o.pre = h('pre');
  o.det = o.appendChild(h('details', {hidden: true}, o.sum, o.pre));
  if (flash) { show(o, flash); flash = null; }
  return o;
}
function show(o, res) {
  if (!o) return;
  o.err.textContent = res.ok ? '' : 'Error ' + res.status + ': ' + ((res.data && res.data.error) || res.data || 'request failed');
  o.det.hidden = false;
  o.sum.textContent = 'JSON of ' + res.method + ' ' + res.path + ' → ' + res.status;
  o.pre.textContent = JSON.stringify(res.data, null, 2);
}
async function api(method, path, body, o) {
  let res;
  try {
    const r = await fetch('/api/' + path, {method, headers: {'X-HR-Token': TOKEN, 'Content-Type': 'application/json'},
      body: body === undefined ? undefined : JSON.stringify(body)});
    const text = await r.text();
    let data;
    try { data = JSON.parse(text); } catch { data = text; }
    res = {ok: r.ok, status: r.status, data};
  } catch (e) { res = {ok: false, status: 0, data: {error: String(e)}}; }
  res.method = method; res.path = '/api/' + path;
  show(o, res);
  // Signed out on the server side (expired session): back to the sign-in form.
  if (res.status === 401 && session && session.signedIn) { session = null; company = null; flash = res; setTimeout(route); }
  return res;
}
function go(hash) { if (location.hash === hash) route(); else location.hash = hash; }
async function getCompany(o) {
  if (!company) { const r = await api('GET', 'company', undefined, o); if (r.ok) company = r.data; }
  return company;
}

// Place code input with suggestions from GET /api/places?q=
let dlCount = 0;
function placeInput(name, value, o) {
  const id = 'dl' + (++dlCount), dl = h('datalist', {id});
  const inp = h('input', {name, value: value || '', list: id, size: 10, oninput: async () => {
    const q = inp.value.trim();
    if (q.length < 2) return;
    const r = await api('GET', 'places?q=' + encodeURIComponent(q), undefined, o);
    if (r.ok && Array.isArray(r.data))
      put(dl, ...r.data.map(p => h('option', {value: p.code}, p.code + ' ' + p.name + (p.type ? ' (' + p.type + ')' : ''))));
  }});
  return h('span', {}, inp, dl);
}
function lzEditor(zones) {
  const box = h('div');
  const add = z => {
    if (box.children.length >= 5) return;
    const row = h('div', {class: 'row'}, fld('Name', h('input', {class: 'n', value: (z && z.name) || ''})),
      fld('Latitude', h('input', {class: 'la', type: 'number', step: 'any', value: z ? z.latitude : ''})),
      fld('Longitude', h('input', {class: 'lo', type: 'number', step: 'any', value: z ? z.longitude : ''})),
      h('button', {type: 'button', onclick: () => row.remove()}, 'Remove'));
    box.append(row);
  };
  (zones || []).forEach(add);
  const w = h('fieldset', {}, h('legend', {}, 'Landing zones (helicopter, up to 5)'), box,
    h('button', {type: 'button', onclick: () => add()}, 'Add a landing zone'));
  w.read = () => [...box.children].map(r => ({name: r.querySelector('.n').value.trim(),
    latitude: parseFloat(r.querySelector('.la').value), longitude: parseFloat(r.querySelector('.lo').value)}));
  return w;
}
function poll(fn, ms) { fn(); timer = setInterval(fn, ms); }

// ---------- Router ----------
async function route() {
  clearInterval(timer); timer = null;
  const parts = location.hash.replace(/^#\/?/, '').split('/');
  if (parts[0] === 'compact') return compactScreen();
  $hdr.hidden = false;
  if (!session) {
    const r = await api('GET', 'session');
    if (!r.ok) { put($main, h('p', {class: 'err'}, 'Error ' + r.status + ': ' + (r.data.error || r.data))); return; }
    session = r.data;
  }
  if (!session.signedIn) return signInScreen();
  header();
  switch (parts[0]) {
    case 'pireps': return parts[1] && parts[1].length === 32 ? pirepScreen(parts[1]) : pirepsScreen(parts[1] || 'mine');
    case 'pilots': return pilotsScreen();
    case 'company': return companyScreen();
    case 'profile': return profileScreen();
    case 'activity': return activityScreen();
    case 'missions': return missionsScreen();
    case 'flightplan': return flightPlanScreen();
    default: return flightScreen();
  }
}
window.addEventListener('hashchange', route);
route();

function header() {
  const me = session.me, q = h('span');
  const links = [['#/', 'Flight'], ['#/pireps', 'PIREPs'], can('pilots') && ['#/pilots', 'Pilots'], ['#/company', 'Company'],
    ['#/profile', 'Profile'], ['#/activity', 'Activity'], ['#/missions', 'Missions'], ['#/flightplan', 'Flight plan']];
  put($hdr, h('span', {class: 'who'}, me.name + ' (' + me.login + ') · ' + me.company.name + ' [' + me.company.code + '] ', q,
    h('button', {onclick: logout}, 'Sign out')), links.filter(Boolean).map(([href, t]) => h('a', {href}, t)));
  if (can('pireps')) api('GET', 'queue-count').then(r => {
    if (r.ok) put(q, h('a', {href: '#/pireps/queue'}, 'Review queue: ' + r.data.count));
  });
}
async function logout() {
  flash = await api('POST', 'logout', {});
  session = null; company = null;
  route();
}

// ---------- Signed out ----------
function signInScreen() {
  const s = session, o = out();
  put($hdr, h('b', {}, 'PelroLin Crew'));
  const signedIn = r => { if (r.ok) { session = r.data; company = null; flash = r; go('#/'); } };
  const f = h('form', {onsubmit: async e => { e.preventDefault(); signedIn(await api('POST', 'login', vals(f), o)); }},
    h('div', {class: 'row'}, fld('Server address', h('input', {name: 'server', value: s.serverUrl || '', size: 40}))),
    h('div', {class: 'row'}, fld('Company', h('input', {name: 'company', value: s.company || '', size: 8})),
      fld('Pilot ID', h('input', {name: 'login', value: s.login || '', size: 12})),
      fld('Password', h('input', {name: 'password', type: 'password'}))),
    h('div', {class: 'row'}, fld('Invite code (first sign-in only)', h('input', {name: 'inviteCode', size: 14}))),
    h('button', {}, 'Sign in'));
  put($main, h('h2', {}, 'Sign in'), f,
    h('p', {}, 'No company yet? ', h('button', {onclick: async () => signedIn(await api('POST', 'trial', {}, o))}, 'Try it (trial company on this PC)')), o);
}

// ---------- Flight ----------
const SAMPLE = {altMsl: 'Altitude MSL (ft)', altAgl: 'Height AGL (ft)', ias: 'IAS (kt)', gs: 'Ground speed (kt)', vs: 'Vertical speed (fpm)',
  heading: 'Heading (° true)', fuel: 'Fuel (kg)', onGround: 'On ground', paused: 'Paused', lat: 'Latitude', lon: 'Longitude'};
const LANDINGS = [['#', 'number'], ['Time', l => tm(l.utcTime)], ['Vertical speed (fpm)', 'verticalSpeedFpm'], ['Max G', 'maxGForce'],
  ['Ground speed (kt)', 'groundSpeedKt'], ['Bounces', 'bounces'], ['Stop', 'stop'], ['At arrival', 'atArrival']];
const EVENTS = [['Time', e => tm(e.time || e.startUtc)], ['Severity', 'severity'], ['Type', 'type'], ['Detail', 'detail'], ['Duration (s)', 'durationSec']];
const ZONES = [['Name', 'name'], ['Latitude', 'latitude'], ['Longitude', 'longitude'], ['Visited', 'visited']];

function flightScreen() {
  const conn = h('div'), live = h('div'), ctl = h('div'), o = out(), so = out();
  put($main, h('h2', {}, 'Flight'), conn, ctl, o, live, h('h3', {}, 'Simulator state'), so);
  let had = null;
  poll(async () => {
    const r = await api('GET', 'state', undefined, so);
    if (!r.ok) return;
    const s = r.data, f = s.flight, c = s.connection;
    put(conn, h('p', {}, 'Simulator: ' + c.simulator + ' — ', c.connected ? h('span', {class: 'ok'}, 'connected') : h('span', {class: 'err'}, 'not connected'),
      c.error ? ' (' + c.error + ')' : ''),
      !f && s.finishedPirepId ? h('p', {}, 'Flight finished: ', h('a', {href: '#/pireps/' + s.finishedPirepId}, 'its PIREP')) : '');
    put(live, f ? flightView(f) : '');
    if (!!f !== had) {
      had = !!f;
      put(ctl, f ? h('p', {}, h('button', {onclick: () => api('POST', 'flights/stop', {}, o)}, 'Stop'), ' ',
        h('button', {onclick: () => api('POST', 'window/compact', {}, o)}, 'Compact window')) : await startForm(o));
    }
  }, 1500);
}
function flightView(f) {
  const t = f.divertedTo;
  return h('div', {},
    h('h3', {}, [f.code, f.departure + ' → ' + f.arrival, f.via && 'via ' + f.via, f.aircraftName, f.registration, f.isCharter && '(charter)'].filter(Boolean).join(' ')),
    h('p', {}, 'Phase: ', h('b', {}, f.phaseLabel), f.waiting ? ' (waiting for the simulator)' : '', ' · Confidence: ' + f.confidence),
    h('h3', {}, 'Sample'), f.sample ? kv(f.sample, SAMPLE) : h('p', {}, '(no sample yet)'),
    h('h3', {}, 'Times and distances'),
    kv({'Block off': tm(f.blockOffUtc), 'Takeoff': tm(f.takeoffUtc), 'Flight time (min)': f.flightTimeMinutes, 'Fuel used (kg)': f.fuelUsedKg,
      'Distance flown (NM)': f.distanceNm, 'Next target': t ? t.name + (t.isLandingZone ? ' (landing zone)' : '') : '',
      'Distance to target (NM)': f.distanceToArrivalNm, 'Legs': f.legCount, 'Hovers': f.hoverCount}),
    f.landingZones && f.landingZones.length ? [h('h3', {}, 'Landing zones'), table(f.landingZones, ZONES)] : '',
    h('h3', {}, 'Landings'), table(f.landings, LANDINGS),
    h('h3', {}, 'Events'), table(f.events, EVENTS));
}
async function startForm(o) {
  const c = await getCompany(o);
  if (!c) return h('p', {class: 'err'}, 'Company unavailable.');
  const p = prefill || {}; prefill = null;
  const po = out(), lz = lzEditor(p.landingZones);
  const reg = h('select', {name: 'registration'});
  const acft = h('select', {name: 'aircraft', onchange: () => setAircraft()}, h('option', {value: ''}, '—'), c.fleet.map(a => h('option', {value: a.name}, a.name + ' (' + a.icao + ', ' + a.category + ')')));
  const heli = () => (c.fleet.find(a => a.name === acft.value) || {}).category === 'Helicopter';
  const setAircraft = () => {
    const a = c.fleet.find(x => x.name === acft.value);
    put(reg, ...(a ? a.registrations : []).map(r => h('option', {value: r}, r)));
    lz.hidden = !heli();
  };
  const sched = h('select', {onchange: () => {
    const s = c.schedule[sched.value];
    if (!s) return;
    for (const k of ['code', 'departure', 'arrival']) f.elements[k].value = s[k];
    f.elements.via.value = s.via || '';
    f.elements.mode.value = 'scheduled';
    acft.value = s.aircraft; setAircraft();
  }}, h('option', {value: ''}, '—'), c.schedule.map((s, i) => h('option', {value: i}, s.code + ' ' + s.departure + ' → ' + s.arrival + (s.via ? ' via ' + s.via : '') + ' · ' + s.aircraft + ' · ' + s.type)));
  const f = h('form', {onsubmit: async e => {
    e.preventDefault();
    const v = vals(f);
    await api('POST', 'flights/start', {charter: v.mode === 'charter', code: v.code, aircraft: v.aircraft, registration: v.registration,
      departure: v.departure, arrival: v.arrival, via: v.via, landingZones: heli() ? lz.read() : []}, o);
  }},
    h('div', {class: 'row'}, fld('Scheduled', h('input', {type: 'radio', name: 'mode', value: 'scheduled', checked: p.mode !== 'charter'})),
      fld('Charter', h('input', {type: 'radio', name: 'mode', value: 'charter', checked: p.mode === 'charter'}))),
    h('div', {class: 'row'}, fld('Company schedule', sched)),
    h('div', {class: 'row'}, fld('Flight number / charter reference (optional for a charter)', h('input', {name: 'code', value: p.code || '', size: 16}))),
    h('div', {class: 'row'}, fld('Aircraft', acft), fld('Registration', reg)),
    h('div', {class: 'row'}, fld('Departure', placeInput('departure', p.departure, po)), fld('Arrival', placeInput('arrival', p.arrival, po)),
      fld('Via', placeInput('via', p.via, po))),
    lz, h('button', {}, 'Start the flight'));
  if (p.aircraft) acft.value = p.aircraft;
  setAircraft();
  return h('div', {}, h('h3', {}, 'Start a flight'), f, c.charterRules.length ? [h('p', {}, 'Charter rules:'), h('ul', {}, c.charterRules.map(r => h('li', {}, r)))] : '', po);
}

// ---------- Compact window ----------
function compactScreen() {
  $hdr.hidden = true;
  const box = h('div', {class: 'compact'}), o = out(), so = out();
  put($main, box, h('button', {onclick: () => api('POST', 'flights/stop', {}, o)}, 'Stop'), o, so);
  poll(async () => {
    const r = await api('GET', 'state', undefined, so);
    if (!r.ok) return;
    const f = r.data.flight, s = (f && f.sample) || {}, t = f && f.divertedTo;
    put(box, !f ? h('p', {}, 'No active flight.', r.data.connection.error ? ' ' + r.data.connection.error : '') : h('table', {},
      [['Flight', f.code + ' ' + f.departure + ' → ' + f.arrival], ['Phase', f.phaseLabel], ['Altitude (ft)', fmt(s.altMsl && Math.round(s.altMsl)) + ' MSL / ' + fmt(s.altAgl && Math.round(s.altAgl)) + ' AGL'],
        ['IAS / GS (kt)', fmt(s.ias && Math.round(s.ias)) + ' / ' + fmt(s.gs && Math.round(s.gs))], ['Vertical speed (fpm)', fmt(s.vs && Math.round(s.vs))],
        ['Next target', t ? t.name + (f.distanceToArrivalNm != null ? ' · ' + f.distanceToArrivalNm.toFixed(1) + ' NM' : '') : '']]
        .map(([k, v]) => h('tr', {}, h('th', {}, k), h('td', {}, v)))));
  }, 1000);
}

// ---------- PIREPs ----------
async function pirepsScreen(scope) {
  const box = h('div'), o = out();
  const tabs = [['mine', 'My PIREPs'], can('pireps') && ['queue', 'Review queue'], can('pireps') && ['reviewed', 'Reviewed']].filter(Boolean);
  put($main, h('h2', {}, 'PIREPs'), h('p', {}, tabs.map(([s, t]) => [s === scope ? h('b', {}, t) : h('a', {href: '#/pireps/' + s}, t), ' · '])), box, o);
  const r = await api('GET', 'pireps?scope=' + scope, undefined, o);
  if (r.ok) put(box, table(r.data, [['Date', p => tm(p.date)], ['Flight', p => h('a', {href: '#/pireps/' + p.id}, p.code || p.flightNumber || '—')],
    ['From', 'departure'], ['Via', 'via'], ['To', 'arrival'], ['Aircraft', 'aircraft'], ['Reg.', 'registration'], ['Pilot', p => p.pilotName + ' (' + p.pilotId + ')'],
    ['Flight time (min)', p => fmt(p.flightTimeMinutes != null ? p.flightTimeMinutes : p.flightTime)], ['Status', 'status'], ['Confidence', 'confidence']]));
}
function profileSvg(tr) {
  if (!tr.length) return h('p', {}, '(no trace)');
  const W = 900, H = 200, t0 = Date.parse(tr[0].time), span = (Date.parse(tr[tr.length - 1].time) - t0) || 1;
  const max = tr.reduce((m, t) => Math.max(m, t.altFt || 0), 100);
  const line = (k, color) => '<polyline fill="none" stroke="' + color + '" points="' + tr.map(t =>
    ((Date.parse(t.time) - t0) / span * W).toFixed(1) + ',' + (H - (t[k] || 0) / max * H).toFixed(1)).join(' ') + '"/>';
  const d = h('div');
  d.innerHTML = '<svg width="' + W + '" height="' + (H + 20) + '" viewBox="0 -10 ' + W + ' ' + (H + 20) + '">' + line('altFt', '#36c') + line('aglFt', '#c63') +
    '<text x="4" y="4" font-size="11">' + Math.round(max) + ' ft</text><text x="' + (W - 4) + '" y="' + H + '" font-size="11" text-anchor="end">' + Math.round(span / 60000) + ' min</text></svg>';
  return h('div', {}, d, 'Blue: altitude MSL, orange: height AGL.');
}
async function pirepScreen(id) {
  const ao = out(), box = h('div'), o = out();
  put($main, h('h2', {}, 'PIREP'), box, o);
  const r = await api('GET', 'pireps/' + id, undefined, o);
  if (!r.ok) return;
  const d = r.data, p = d.pirep, m = d.meta;
  const scalars = Object.fromEntries(Object.entries(d.summary).filter(([, v]) => v === null || typeof v !== 'object' || (Array.isArray(v) && v.every(x => typeof x !== 'object'))));
  const cm = h('textarea', {rows: 3, placeholder: 'Comment'});
  const act = async (path, body) => { const x = await api('POST', 'pireps/' + id + '/' + path, body, ao); if (x.ok) { flash = x; header(); pirepScreen(id); } };
  put(box, h('h3', {}, 'Summary'), kv(scalars), h('h3', {}, 'Status'), kv(m),
    d.offDestNm != null ? h('p', {}, 'Last landing ' + d.offDestNm.toFixed(1) + ' NM from the declared arrival.') : '',
    p.landingZones && p.landingZones.length ? [h('h3', {}, 'Landing zones'), table(p.landingZones, ZONES)] : '',
    h('h3', {}, 'Landings'), table(p.landings, LANDINGS), h('h3', {}, 'Events'), table(p.events, EVENTS),
    h('h3', {}, 'Checks'), table(d.checks, [['Level', 'level'], ['Message', 'message']]),
    h('h3', {}, 'Trace (' + d.trace.length + ' points)'), profileSvg(d.trace),
    h('details', {}, h('summary', {}, 'Trace as a table'), table(d.trace, [['Time', t => tm(t.time)], ['Latitude', 'lat'], ['Longitude', 'lon'], ['Altitude (ft)', 'altFt'], ['AGL (ft)', 'aglFt']])),
    m.uploaded === false ? [h('h3', {}, 'Submit this draft'), cm, h('button', {onclick: () => act('submit', {comment: cm.value})}, 'Submit'), ao]
      : can('pireps') ? [h('h3', {}, 'Review'), cm, ['accept', 'reject', 'reset'].map(dec =>
        h('button', {onclick: () => act('review', {decision: dec, comment: cm.value})}, dec[0].toUpperCase() + dec.slice(1))), ao] : ao);
}

// ---------- Pilots ----------
const PERMS = ['pireps', 'pilots', 'operations'];
function roleFields(role, perms) {
  return h('span', {}, fld('Role', h('select', {name: 'role'}, ['pilot', 'staff', 'admin'].map(x => h('option', {value: x, selected: x === role}, x)))),
    ' Permissions (staff): ', PERMS.map(x => fld(x, h('input', {type: 'checkbox', name: 'perm_' + x, checked: (perms || []).includes(x)}))));
}
const permsOf = v => PERMS.filter(x => v['perm_' + x]);
async function pilotsScreen() {
  const ao = out(), list = h('div'), ed = h('div'), msg = h('p', {class: 'ok'}), o = out(), admin = session.me.role === 'admin';
  const load = async () => {
    const r = await api('GET', 'pilots', undefined, o);
    if (r.ok) put(list, h('p', {}, r.data.pilots.length + ' accounts, licence for ' + r.data.maxPilots),
      table(r.data.pilots, [['ID', 'login'], ['Name', 'name'], ['Role', 'role'], ['Permissions', 'permissions'], ['Status', 'status'],
        ['Rank', p => p.profile.rank], ['Hub', p => p.profile.hub], ['Next hub', p => p.profile.nextHub], ['Last sign-in', p => tm(p.lastLogin)],
        ['Invite expires', p => tm(p.inviteExpires)], ['', p => [h('button', {onclick: () => edit(p)}, 'Edit'), ' ', h('button', {onclick: () => invite(p)}, 'New invite code')]]]));
  };
  const done = r => { if (r.ok) { msg.textContent = r.data.inviteCode ? 'Invite code for ' + r.data.pilot.login + ': ' + r.data.inviteCode : 'Saved.'; load(); } else msg.textContent = ''; };
  const invite = async p => done(await api('POST', 'pilots/' + p.id + '/invite', {}, ao));
  const edit = p => {
    const pr = p.profile || {};
    const f = h('form', {onsubmit: async e => {
      e.preventDefault();
      const v = vals(f), body = {name: v.name, profile: {rank: v.rank, hub: v.hub, nextHub: v.nextHub, nextHubFlightsRequired: Number(v.req),
        nextHubRequirements: v.reqs.split('\n').map(s => s.trim()).filter(Boolean), qualifications: v.quals.split(',').map(s => s.trim()).filter(Boolean)}};
      if (admin) { body.role = v.role; body.permissions = permsOf(v); if (v.status !== p.status) body.status = v.status; }
      done(await api('PATCH', 'pilots/' + p.id, body, ao));
    }},
      h('div', {class: 'row'}, fld('Name', h('input', {name: 'name', value: p.name})), fld('Rank', h('input', {name: 'rank', value: pr.rank || ''}))),
      h('div', {class: 'row'}, fld('Hub', placeInput('hub', pr.hub, o)), fld('Next hub', placeInput('nextHub', pr.nextHub, o)),
        fld('Flights required', h('input', {name: 'req', type: 'number', value: pr.nextHubFlightsRequired || 0}))),
      h('div', {class: 'row'}, fld('Requirements (one per line)', h('textarea', {name: 'reqs', rows: 3, value: (pr.nextHubRequirements || []).join('\n')}))),
      h('div', {class: 'row'}, fld('Qualifications (comma separated)', h('input', {name: 'quals', size: 50, value: (pr.qualifications || []).join(', ')}))),
      admin ? h('div', {class: 'row'}, roleFields(p.role, p.permissions), ' ', fld('Status', h('select', {name: 'status'},
        [...new Set([p.status, 'active', 'suspended'])].map(x => h('option', {value: x, selected: x === p.status}, x))))) : '',
      h('button', {}, 'Save'), ' ', h('button', {type: 'button', onclick: () => put(ed)}, 'Close'));
    put(ed, h('fieldset', {}, h('legend', {}, 'Edit ' + p.login), f));
  };
  const cf = h('form', {onsubmit: async e => {
    e.preventDefault();
    const v = vals(cf), body = {login: v.login, name: v.name, profile: {rank: v.rank, hub: v.hub}};
    if (admin) { body.role = v.role; body.permissions = permsOf(v); }
    const r = await api('POST', 'pilots', body, ao);
    if (r.ok) cf.reset();
    done(r);
  }}, fld('Pilot ID', h('input', {name: 'login', size: 12})), fld('Name', h('input', {name: 'name'})), fld('Rank', h('input', {name: 'rank', size: 12})),
    fld('Hub', placeInput('hub', '', o)), admin ? roleFields('pilot', []) : '', h('button', {}, 'Create'));
  put($main, h('h2', {}, 'Pilots'), h('fieldset', {}, h('legend', {}, 'New pilot'), cf), msg, ao, ed, list, o);
  load();
}

// ---------- Company ----------
async function companyScreen() {
  const so = out(), box = h('div'), o = out();
  put($main, h('h2', {}, 'Company'), box, o);
  const r = await api('GET', 'company', undefined, o);
  if (!r.ok) return;
  const c = company = r.data, ps = c.publicSite || {};
  const addr = (c.publicUrl || '').replace(/\/$/, '') + '/public/v1/' + c.code + '?key=' + ps.key;
  put(box, h('h3', {}, c.name + ' [' + c.code + ']'),
    h('h3', {}, 'Fleet'), table(c.fleet, [['Name', 'name'], ['ICAO', 'icao'], ['Category', 'category'], ['Registrations', 'registrations'], ['Base', 'base']]),
    h('h3', {}, 'Schedule'), table(c.schedule, [['Flight', 'code'], ['From', 'departure'], ['Via', 'via'], ['To', 'arrival'], ['Aircraft', 'aircraft'],
      ['Minutes', 'durationMinutes'], ['Type', 'type'], ['Fuel (kg)', 'fuelKg'], ['Load', s => s.loadLabel + ': ' + s.load], ['Briefing', 'briefing']]),
    h('h3', {}, 'Places'), table(Object.entries(c.places).map(([code, p]) => Object.assign({code}, p)),
      [['Code', 'code'], ['Name', 'name'], ['Latitude', 'latitude'], ['Longitude', 'longitude'], ['Company place', 'company'], ['Type', 'type']]),
    h('h3', {}, 'Charter rules'), h('ul', {}, c.charterRules.map(x => h('li', {}, x))),
    h('h3', {}, 'Public site'), kv(ps), ps.enabled ? h('p', {}, 'Address: ', h('code', {}, addr)) : '');
  if (!can('operations')) return;
  const own = Object.fromEntries(Object.entries(c.places).filter(([, p]) => p.company).map(([k, p]) => [k, {name: p.name, latitude: p.latitude, longitude: p.longitude}]));
  const ta = h('textarea', {rows: 24, value: JSON.stringify({places: own, fleet: c.fleet, schedule: c.schedule, charterRules: c.charterRules, publicSite: ps}, null, 2)});
  box.append(h('h3', {}, 'Configuration (JSON)'), ta, h('button', {onclick: async () => {
    let body;
    try { body = JSON.parse(ta.value); } catch (e) { so.err.textContent = 'Invalid JSON: ' + e.message; return; }
    const x = await api('PUT', 'company/config', body, so);
    if (x.ok) { flash = x; companyScreen(); }
  }}, 'Save the configuration'), so);
}

// ---------- Profile and activity ----------
async function profileScreen() {
  const box = h('div'), o = out();
  put($main, h('h2', {}, 'Profile'), box, o);
  const r = await api('GET', 'profile', undefined, o);
  if (!r.ok) return;
  const d = r.data, s = d.stats || {};
  put(box, kv(d.pilot), h('h3', {}, 'Statistics'),
    kv({'Hours': ((s.hoursMinutes || 0) / 60).toFixed(1), 'Flights': s.flights, 'Average touchdown (fpm)': s.averageTouchdownFpm != null ? Math.round(s.averageTouchdownFpm) : '',
      'Acceptance rate': s.acceptanceRate != null ? Math.round(s.acceptanceRate * 100) + ' %' : '', 'Pending': s.pending}),
    d.hub ? [h('h3', {}, 'Hub'), kv(d.hub)] : '',
    d.nextHub ? [h('h3', {}, 'Next hub'), h('p', {}, 'Progress: ' + d.nextHub.flightsDone + ' / ' + d.nextHub.flightsRequired + ' flights'), kv(d.nextHub)] : '');
}
async function activityScreen() {
  const box = h('div'), o = out();
  put($main, h('h2', {}, 'Activity'), box, o);
  const r = await api('GET', 'activity', undefined, o);
  if (!r.ok) return;
  put(box, h('h3', {}, 'Recent flights'), table(r.data.recent, [['Date', x => tm(x.date)], ['Flight', 'code'], ['From', 'departure'], ['Via', 'via'],
    ['To', 'arrival'], ['Aircraft', 'aircraft'], ['Pilot', 'pilotName'], ['Minutes', 'flightTimeMinutes'], ['Landing (fpm)', 'landingFpm'], ['Status', 'status']]),
  h('h3', {}, 'Pilots'), table(r.data.pilots, [['Pilot', x => x.pilotName + ' (' + x.pilotId + ')'], ['Rank', 'rank'], ['Hub', 'hub'], ['Flights', 'flights'],
    ['Hours', x => ((x.hoursMinutes || 0) / 60).toFixed(1)], ['Last flight', x => x.lastFlight ? tm(x.lastFlight.date) + ' ' + x.lastFlight.code : '']]));
}

// ---------- Missions and flight plans ----------
function planResult(r, box, o) {
  if (!r.ok) return put(box);
  put(box, h('p', {}, 'File: ', h('code', {}, r.data.path), ' ', h('button', {onclick: () => api('POST', 'flightplan/open', {path: r.data.path}, o)}, 'Show in folder')),
    r.data.installed.length ? h('p', {}, 'Also copied to: ' + r.data.installed.join(', ')) : '');
}
const formatSelect = () => h('select', {name: 'format'}, [['lnm', 'Little Navmap (.lnmpln)'], ['msfs', 'MSFS (.pln)'], ['xplane', 'X-Plane (.fms)']].map(([v, t]) => h('option', {value: v}, t)));
async function missionsScreen() {
  const list = h('div'), o = out(), c = await getCompany(o);
  if (!c) { put($main, h('h2', {}, 'Missions'), o); return; }
  const f = h('form', {onsubmit: async e => {
    e.preventDefault();
    const v = vals(f), r = await api('POST', 'missions', v, o);
    if (!r.ok) return put(list);
    const ac = c.fleet.find(a => a.name === v.aircraft) || {};
    put(list, ...r.data.map(m => {
      const res = h('div'), fs = formatSelect();
      const zones = m.lz ? [{name: m.lz.name, latitude: m.lz.latitude, longitude: m.lz.longitude}] : [];
      return h('fieldset', {}, h('legend', {}, m.code + ' · ' + m.type),
        h('p', {}, m.departure + ' (' + m.departureName + ') → ' + m.arrival + ' (' + m.arrivalName + ')' + (m.via ? ' via ' + m.via + ' (' + m.viaName + ')' : '')
          + (m.lz ? ' · LZ ' + m.lz.name + ' ' + m.lz.latitude + ', ' + m.lz.longitude : '') + ' · ' + m.distanceNm + ' NM · ' + m.minutes + ' min · ' + m.loadLabel + ': ' + m.load),
        h('p', {}, m.briefing),
        h('button', {onclick: () => { prefill = {mode: 'scheduled', code: m.code, aircraft: v.aircraft, departure: m.departure, arrival: m.arrival, via: m.via, landingZones: zones}; go('#/'); }}, 'Fill the start form'),
        ' ', fs, ' ', h('button', {onclick: async () => planResult(await api('POST', 'flightplan', {format: fs.value, departure: m.departure, arrival: m.arrival,
          via: m.via, viaName: m.viaName, viaLatitude: m.viaLatitude, viaLongitude: m.viaLongitude, landingZones: zones, category: ac.category, code: m.code}, o), res, o)}, 'Export the flight plan'), res);
    }));
  }},
    fld('Kind', h('select', {name: 'kind'}, h('option', {value: 'heli'}, 'Helicopter (HEMS, transfers)'), h('option', {value: 'plane'}, 'Airplane'))),
    fld('Base', placeInput('base', session.me.profile && session.me.profile.hub, o)),
    fld('Aircraft', h('select', {name: 'aircraft'}, c.fleet.map(a => h('option', {value: a.name}, a.name + ' (' + a.category + ')')))),
    fld('Range (airplane)', h('select', {name: 'range'}, ['short', 'medium', 'long'].map(x => h('option', {value: x, selected: x === 'medium'}, x)))),
    h('button', {}, 'Generate'));
  put($main, h('h2', {}, 'Missions'), f, o, list);
}
function flightPlanScreen() {
  const o = out(), res = h('div'), lz = lzEditor([]);
  const num = x => x.trim() === '' ? undefined : parseFloat(x);
  const f = h('form', {onsubmit: async e => {
    e.preventDefault();
    const v = vals(f);
    planResult(await api('POST', 'flightplan', {format: v.format, code: v.code, category: v.category, departure: v.departure, arrival: v.arrival,
      via: v.via, viaName: v.viaName || undefined, viaLatitude: num(v.viaLatitude), viaLongitude: num(v.viaLongitude), landingZones: lz.read()}, o), res, o);
  }},
    h('div', {class: 'row'}, fld('Format', formatSelect()), fld('Flight number', h('input', {name: 'code', size: 12})),
      fld('Category', h('select', {name: 'category'}, h('option', {}, 'Airplane'), h('option', {}, 'Helicopter')))),
    h('div', {class: 'row'}, fld('Departure', placeInput('departure', '', o)), fld('Arrival (empty: back to departure)', placeInput('arrival', '', o))),
    lz,
    h('div', {class: 'row'}, fld('Via', placeInput('via', '', o)), fld('Via name', h('input', {name: 'viaName'})),
      fld('Via latitude', h('input', {name: 'viaLatitude', type: 'number', step: 'any'})), fld('Via longitude', h('input', {name: 'viaLongitude', type: 'number', step: 'any'}))),
    h('button', {}, 'Export'));
  put($main, h('h2', {}, 'Flight plan'), f, res, o);
}
