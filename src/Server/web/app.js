'use strict';
// DiskSnap – die Weboberfläche. Alle Daten kommen aus /api/…; jede Änderung geht als POST mit X-DiskSnap: 1.

const $ = (id) => document.getElementById(id);
const inhalt = $('inhalt');
let ansicht = null;        // geöffnete Sicherung beim Durchsehen
let zeitgeber = null;      // Aktualisierung der Statusanzeige

// ------------------------------------------------------------------ Bausteine

function el(tag, attrs, ...kinder) {
  const e = document.createElement(tag);
  for (const [k, v] of Object.entries(attrs || {})) {
    if (k.startsWith('on')) e.addEventListener(k.substring(2), v);
    else if (k === 'text') e.textContent = v;
    else if (v === true) e.setAttribute(k, '');
    else if (v !== false && v !== null && v !== undefined) e.setAttribute(k, v);
  }
  for (const c of kinder.flat(Infinity)) if (c !== null && c !== undefined) e.append(c instanceof Node ? c : String(c));
  return e;
}
const knopf = (text, onclick, klasse) => el('button', { type: 'button', onclick, class: klasse }, text);
const feld = (label, input, klasse) => el('label', { class: klasse }, label + ' ', input);
const wert = (id) => $(id).value;
const haken = (id) => $(id).checked;

async function api(pfad, body) {
  const opt = body === undefined ? {} : {
    method: 'POST',
    headers: { 'X-DiskSnap': '1', 'Content-Type': typeof body === 'string' ? 'text/plain' : 'application/json' },
    body: typeof body === 'string' ? body : JSON.stringify(body)
  };
  const r = await fetch('/api/' + pfad, opt);
  const json = (r.headers.get('Content-Type') || '').includes('json');
  const daten = json ? await r.json() : await r.text();
  if (r.status === 401 && json && daten.needsPassword) {
    const f = new Error(daten.error);
    f.needsPassword = true;
    throw f;
  }
  if (!r.ok) throw new Error((json && daten.error) || ('Fehler ' + r.status));
  return daten;
}

function melde(text, gut) {
  const m = $('meldung');
  m.textContent = text || '';
  m.hidden = !text;
  m.className = gut ? 'meldung gut' : 'meldung';
}

// Führt eine Aktion aus und zeigt ihren Fehler an; bei abgelaufener Anmeldung geht es zur Anmeldung.
async function tu(aktion) {
  try { await aktion(); }
  catch (f) {
    if (f.needsPassword && !ansicht) { start(); return; }
    melde(f.message);
  }
}

function groesse(b) {
  if (b === null || b === undefined || b < 0) return '';
  if (b < 1024) return b + ' Byte';
  const e = ['KB', 'MB', 'GB', 'TB', 'PB'];
  let v = b, i = -1;
  while (v >= 1024 && i < e.length - 1) { v /= 1024; i++; }
  return v.toFixed(1).replace('.', ',') + ' ' + e[i];
}
function zeit(t) {
  if (!t) return '–';
  const d = new Date(t);
  const z = (n) => String(n).padStart(2, '0');
  return z(d.getDate()) + '.' + z(d.getMonth() + 1) + '.' + d.getFullYear() + ' ' + z(d.getHours()) + ':' + z(d.getMinutes());
}
function dauer(s) {
  s = Math.round(s || 0);
  return s < 60 ? s + ' s' : s < 3600 ? Math.floor(s / 60) + ' min ' + (s % 60) + ' s' : Math.floor(s / 3600) + ' h ' + String(Math.floor(s % 3600 / 60)).padStart(2, '0') + ' min';
}

function zeige(...teile) {
  inhalt.replaceChildren(...teile);
}

// ------------------------------------------------------------------ Anmeldung

async function start() {
  clearInterval(zeitgeber);
  const a = await api('anmeldung');
  $('geraet').textContent = a.computer;
  $('nav').hidden = !a.angemeldet;
  if (a.angemeldet) { wechsle('status'); return; }
  if (!a.eingerichtet) {
    zeige(el('section', { class: 'anmeldung' },
      el('h2', { text: 'DiskSnap einrichten' }),
      el('p', { class: 'klein', text: 'Der Einrichtungscode steht im Protokoll des Containers bzw. in einrichtungscode.txt im Konfigurationsordner.' }),
      feld('Einrichtungscode', el('input', { type: 'text', id: 'code', autocomplete: 'off' })),
      feld('Neues Kennwort (mindestens 8 Zeichen)', el('input', { type: 'password', id: 'kw1', autocomplete: 'new-password' })),
      feld('Kennwort wiederholen', el('input', { type: 'password', id: 'kw2', autocomplete: 'new-password' })),
      el('div', { class: 'knopfreihe' }, knopf('Einrichten', () => tu(async () => {
        if (wert('kw1') !== wert('kw2')) throw new Error('Die Kennwörter stimmen nicht überein.');
        await api('einrichten', { code: wert('code'), kennwort: wert('kw1') });
        melde('');
        start();
      })))));
    return;
  }
  zeige(el('section', { class: 'anmeldung' },
    el('h2', { text: 'Anmelden' }),
    feld('Kennwort', el('input', { type: 'password', id: 'kennwort', autocomplete: 'current-password',
      onkeydown: (e) => { if (e.key === 'Enter') $('anmeldeknopf').click(); } })),
    el('div', { class: 'knopfreihe' }, el('button', { type: 'button', id: 'anmeldeknopf', onclick: () => tu(async () => {
      await api('anmelden', { kennwort: wert('kennwort') });
      melde('');
      start();
    }) }, 'Anmelden'))));
}

// ------------------------------------------------------------------ Ansichten

const ansichten = { status, zeitplaene, speicherorte, durchsehen, protokolle, uebersicht, einstellungen };

function wechsle(name) {
  clearInterval(zeitgeber);
  melde('');
  for (const b of document.querySelectorAll('nav button[data-view]')) b.classList.toggle('aktiv', b.dataset.view === name);
  tu(() => ansichten[name]());
}

// ---- Status: laufender Vorgang, letzte Vorgänge, Zeitpläne

async function status() {
  const s = await api('status');
  const teile = [];
  const l = s.lauf;
  if (l && l.run) {
    const p = l.progress || {};
    teile.push(el('section', {},
      el('h2', { text: 'Läuft: ' + l.title }),
      el('p', { text: (p.phase || '') + (p.total > 0 ? ' – ' + groesse(p.done) + ' von ' + groesse(p.total) : '') + ', ' + dauer(p.elapsed)
        + (p.written > 0 ? ', geschrieben ' + groesse(p.written) : '') + (p.uploaded >= 0 ? ', hochgeladen ' + groesse(p.uploaded) + ' von ' + groesse(p.uploadTotal) : '') }),
      p.total > 0 ? el('progress', { max: p.total, value: p.done }) : el('progress', {}),
      el('div', { class: 'knopfreihe' },
        l.cancelReq ? el('span', { text: 'Abbruch angefordert …' }) : knopf('Abbrechen', () => tu(async () => { await api('abbrechen', {}); status(); })),
        knopf('Protokoll', () => laufProtokoll(l.id)))));
  }
  teile.push(el('section', {}, el('h2', { text: 'Letzte Vorgänge' }),
    s.letzte.length === 0 ? el('p', { text: 'Noch keine Vorgänge.' }) :
      el('table', {}, el('tr', {}, el('th', { text: 'Vorgang' }), el('th', { text: 'Start' }), el('th', { text: 'Ergebnis' }), el('th')),
        s.letzte.map((v) => el('tr', {},
          el('td', { text: v.title }), el('td', { text: zeit(v.start) }),
          el('td', { class: v.run ? '' : v.ok ? 'ok' : 'fehler', text: v.run ? 'läuft …' : v.result }),
          el('td', {}, knopf('Protokoll', () => laufProtokoll(v.id), 'link')))))));
  teile.push(el('section', {}, el('h2', { text: 'Zeitpläne' }),
    s.zeitplaene.length === 0 ? el('p', { text: 'Noch keine Zeitpläne.' }) :
      el('table', {}, el('tr', {}, el('th', { text: 'Name' }), el('th', { text: 'Nächster Start' }), el('th', { text: 'Letzter Start' }), el('th', { text: 'Ergebnis' })),
        s.zeitplaene.map((j) => el('tr', {},
          el('td', { text: j.name + (j.aktiv ? '' : ' (aus)') }), el('td', { text: j.naechster ? zeit(j.naechster) : j.wann }),
          el('td', { text: zeit(j.letzterStart) }), el('td', { class: j.letztesOk ? 'ok' : 'fehler', text: j.laeuft ? 'läuft …' : j.letztesErgebnis }))))));
  teile.push(el('p', { class: 'klein', text: 'Version ' + s.version + ' · ' + s.lizenz.text }));
  zeige(...teile);
  clearInterval(zeitgeber);
  zeitgeber = setInterval(() => { if ($('dialog').hidden) status().catch(() => {}); }, 3000);
}

// Die Zeilen eines Vorgangs; solange er läuft, kommen neue dazu.
function laufProtokoll(id) {
  const pre = el('pre', {});
  const kopf = el('h2', { text: 'Protokoll' });
  let ab = 0, offen = true;
  dialog(kopf, pre, el('div', { class: 'knopfreihe' }, knopf('Schließen', () => { offen = false; schliesseDialog(); })));
  const hole = () => api('lauf?id=' + encodeURIComponent(id) + '&ab=' + ab).then((d) => {
    kopf.textContent = d.lauf.title + ' – ' + (d.lauf.run ? 'läuft …' : d.lauf.result);
    pre.append(d.lines.map((z) => z + '\n').join(''));
    ab = d.bis;
    if (offen && d.lauf.run) setTimeout(hole, 2000);
  }).catch((f) => melde(f.message));
  hole();
}

function dialog(...teile) {
  const d = $('dialog');
  d.replaceChildren(el('section', {}, ...teile));
  d.hidden = false;
}
function schliesseDialog() { $('dialog').hidden = true; $('dialog').replaceChildren(); }

// ---- Ordnerwähler

function ordnerWaehlen(pfad, gewaehlt) {
  tu(async () => {
    const o = await api('ordner' + (pfad ? '?pfad=' + encodeURIComponent(pfad) : ''));
    dialog(el('h2', { text: 'Ordner wählen' }),
      el('p', { text: o.pfad || 'Freigegebene Ordner' }),
      o.hinweis ? el('p', { class: 'warnung', text: o.hinweis }) : null,
      el('table', {},
        o.ueber !== null ? el('tr', {}, el('td', {}, knopf('⬑ nach oben', () => ordnerWaehlen(o.ueber, gewaehlt), 'link'))) : null,
        o.zeilen.map((z) => el('tr', {}, el('td', {},
          z.lesen === false ? el('span', { class: 'klein', text: z.name + ' (kein Zugriff)' }) : knopf(z.name + (z.volume ? ' (' + z.volume + ')' : ''), () => ordnerWaehlen(z.path, gewaehlt), 'link'))))),
      el('div', { class: 'knopfreihe' },
        o.pfad ? knopf('Diesen Ordner wählen', () => { schliesseDialog(); gewaehlt(o.pfad); }) : null,
        knopf('Abbrechen', schliesseDialog)));
  });
}

// ---- Zeitpläne

const tage = ['Mo', 'Di', 'Mi', 'Do', 'Fr', 'Sa', 'So'];

async function zeitplaene() {
  const liste = await api('zeitplaene');
  zeige(el('section', {}, el('h2', { text: 'Zeitpläne' }),
    liste.length === 0 ? el('p', { text: 'Noch keine Zeitpläne.' }) :
      el('table', {}, el('tr', {}, el('th', { text: 'Name' }), el('th', { text: 'Wann' }), el('th', { text: 'Ziel' }), el('th', { text: 'Letztes Ergebnis' }), el('th')),
        liste.map((j) => el('tr', {},
          el('td', { text: j.name + (j.aktiv ? '' : ' (aus)') }),
          el('td', { text: j.wann + ' · ' + j.artname }),
          el('td', { text: j.zielname }),
          el('td', { class: j.letztesOk ? 'ok' : 'fehler', text: j.laeuft ? 'läuft …' : j.letztesErgebnis + (j.hinweis ? ' · ' + j.hinweis : '') }),
          el('td', {}, el('div', { class: 'knopfreihe' },
            knopf('Bearbeiten', () => tu(() => zeitplanFormular(j))),
            knopf(j.aktiv ? 'Ausschalten' : 'Einschalten', () => tu(async () => { await api('zeitplan/aktiv', { id: j.id, aktiv: !j.aktiv }); zeitplaene(); })),
            knopf('Jetzt starten', () => tu(async () => { await api('zeitplan/starten', { id: j.id }); wechsle('status'); })),
            knopf('Sicherungen', () => tu(() => sicherungen(j))),
            knopf('Löschen', () => tu(async () => {
              if (!confirm('Zeitplan „' + j.name + '“ löschen? Die Sicherungen bleiben erhalten.')) return;
              await api('zeitplan/loeschen', { id: j.id });
              zeitplaene();
            }))))))),
    el('div', { class: 'knopfreihe' }, knopf('Neuer Zeitplan', () => tu(() => zeitplanFormular(null))))));
}

async function zeitplanFormular(j) {
  const orte = await api('speicherorte');
  j = j || { id: '', name: '', quellen: [], ausnahmen: '', snapshot: false, speicherort: (orte.find((o) => o.standard) || orte[0] || {}).id,
    tage: 127, minute: 22 * 60, art: 1, vollNach: 7, ketten: 2, pruefen: true, verschluesselt: false, hatPasswort: false, aktiv: true };
  const quellen = [...j.quellen];
  const quellListe = el('ul', {});
  const zeichneQuellen = () => quellListe.replaceChildren(...quellen.map((q, i) =>
    el('li', {}, q + ' ', knopf('entfernen', () => { quellen.splice(i, 1); zeichneQuellen(); }, 'link'))));
  zeichneQuellen();
  const zeitWert = String(Math.floor(j.minute / 60)).padStart(2, '0') + ':' + String(j.minute % 60).padStart(2, '0');
  zeige(el('section', {}, el('h2', { text: j.id ? 'Zeitplan „' + j.name + '“' : 'Neuer Zeitplan' }),
    feld('Name', el('input', { type: 'text', id: 'z-name', value: j.name })),
    el('div', {}, 'Zu sichernde Ordner:', quellListe,
      knopf('Ordner hinzufügen …', () => ordnerWaehlen('', (p) => { if (!quellen.includes(p)) quellen.push(p); zeichneQuellen(); }))),
    feld('Ausnahmen (z. B. *.tmp; Thumbs.db)', el('input', { type: 'text', id: 'z-ausnahmen', value: j.ausnahmen })),
    feld('Snapshot', el('input', { type: 'checkbox', id: 'z-snapshot', checked: j.snapshot })),
    feld('Speicherort', el('select', { id: 'z-ort' }, orte.map((o) => el('option', { value: o.id, selected: o.id === j.speicherort }, o.name)))),
    el('div', {}, 'Wochentage: ', tage.map((t, i) => feld(t, el('input', { type: 'checkbox', id: 'z-tag' + i, checked: (j.tage & (1 << i)) !== 0 }), 'inline'))),
    feld('Uhrzeit', el('input', { type: 'time', id: 'z-zeit', value: zeitWert })),
    feld('Art', el('select', { id: 'z-art' },
      [['0', 'immer vollständig'], ['1', 'inkrementell'], ['2', 'differentiell']].map(([v, t]) => el('option', { value: v, selected: String(j.art) === v }, t)))),
    feld('Vollsicherung nach je … Sicherungen', el('input', { type: 'number', id: 'z-voll', min: 1, value: j.vollNach })),
    feld('Aufzubewahrende Ketten', el('input', { type: 'number', id: 'z-ketten', min: 1, value: j.ketten })),
    feld('Nach dem Sichern prüfen', el('input', { type: 'checkbox', id: 'z-pruefen', checked: j.pruefen })),
    feld('Verschlüsseln', el('input', { type: 'checkbox', id: 'z-verschl', checked: j.verschluesselt })),
    feld('Passwort', el('input', { type: 'password', id: 'z-passwort', autocomplete: 'new-password', placeholder: j.hatPasswort ? 'unverändert' : '' })),
    feld('Aktiv', el('input', { type: 'checkbox', id: 'z-aktiv', checked: j.aktiv })),
    el('div', { class: 'knopfreihe' },
      knopf('Speichern', () => tu(async () => {
        const [h, m] = (wert('z-zeit') || '00:00').split(':').map(Number);
        let t = 0;
        tage.forEach((_, i) => { if (haken('z-tag' + i)) t |= 1 << i; });
        await api('zeitplan', { id: j.id, name: wert('z-name'), quellen, ausnahmen: wert('z-ausnahmen'), snapshot: haken('z-snapshot'),
          speicherort: wert('z-ort'), tage: t, minute: h * 60 + m, art: Number(wert('z-art')), vollNach: Number(wert('z-voll')),
          ketten: Number(wert('z-ketten')), pruefen: haken('z-pruefen'), verschluesselt: haken('z-verschl'), passwort: wert('z-passwort'), aktiv: haken('z-aktiv') });
        melde('Zeitplan gespeichert.', true);
        zeitplaene();
      })),
      knopf('Zurück', () => wechsle('zeitplaene')))));
}

async function sicherungen(j) {
  const liste = await api('zeitplan/sicherungen?id=' + encodeURIComponent(j.id));
  zeige(el('section', {}, el('h2', { text: 'Sicherungen von „' + j.name + '“' }),
    liste.length === 0 ? el('p', { text: 'Noch keine Sicherungen.' }) :
      el('table', {}, el('tr', {}, el('th', { text: 'Datei' }), el('th', { text: 'Zeit' }), el('th', { text: 'Art' }), el('th', { text: 'Größe' }), el('th', { text: 'Kette' }), el('th')),
        liste.map((b) => el('tr', {}, el('td', { text: b.name }), el('td', { text: zeit(b.time) }), el('td', { text: b.type }),
          el('td', { text: groesse(b.size) }), el('td', { text: b.chain + 1 }),
          el('td', {}, knopf('Durchsehen', () => oeffne({ zeitplan: j.id, name: b.name }), 'link'))))),
    el('div', { class: 'knopfreihe' }, knopf('Zurück', () => wechsle('zeitplaene')))));
}

// ---- Speicherorte

async function speicherorte() {
  const liste = await api('speicherorte');
  zeige(el('section', {}, el('h2', { text: 'Speicherorte' }),
    liste.length === 0 ? el('p', { text: 'Noch keine Speicherorte.' }) :
      el('table', {}, el('tr', {}, el('th', { text: 'Name' }), el('th', { text: 'Ort' }), el('th')),
        liste.map((t) => el('tr', {},
          el('td', { text: t.name + (t.standard ? ' (Standard)' : '') }),
          el('td', { text: t.text + (t.optionen ? ' · ' + t.optionen : '') }),
          el('td', {}, el('div', { class: 'knopfreihe' },
            knopf('Bearbeiten', () => speicherortFormular(t)),
            knopf('Sicherungen', () => tu(() => images(t))),
            knopf('Löschen', () => tu(async () => {
              if (!confirm('Speicherort „' + t.name + '“ löschen? Die Dateien dort bleiben erhalten.')) return;
              await api('speicherort/loeschen', { id: t.id });
              speicherorte();
            }))))))),
    el('div', { class: 'knopfreihe' }, knopf('Neuer Speicherort', () => speicherortFormular(null)))));
}

function speicherortFormular(t) {
  t = t || { id: '', name: '', s3: false, ordner: '', s3Server: '', s3Bucket: '', s3Praefix: '', s3Zugang: false, s3Kennwort: false,
    sperreTage: 0, sperreStreng: false, maxMbit: 0, standard: false };
  const s3Teil = el('div', {},
    feld('S3-Server', el('input', { type: 'text', id: 't-server', value: t.s3Server, placeholder: 'https://s3.example.com' })),
    feld('Bucket', el('input', { type: 'text', id: 't-bucket', value: t.s3Bucket })),
    feld('Präfix', el('input', { type: 'text', id: 't-praefix', value: t.s3Praefix })),
    feld('Zugangsschlüssel', el('input', { type: 'text', id: 't-zugang', autocomplete: 'off', placeholder: t.s3Zugang ? 'unverändert' : '' })),
    feld('Geheimer Schlüssel', el('input', { type: 'password', id: 't-geheim', autocomplete: 'new-password', placeholder: t.s3Kennwort ? 'unverändert' : '' })),
    feld('Object Lock: Tage unveränderlich (0 = aus)', el('input', { type: 'number', id: 't-sperre', min: 0, value: t.sperreTage })),
    feld('Compliance-Modus (statt Governance)', el('input', { type: 'checkbox', id: 't-streng', checked: t.sperreStreng })),
    feld('Höchstens Mbit/s (0 = unbegrenzt)', el('input', { type: 'number', id: 't-mbit', min: 0, value: t.maxMbit })));
  const ordnerTeil = el('div', {},
    feld('Ordner', el('input', { type: 'text', id: 't-ordner', value: t.ordner, placeholder: '/volume1/Sicherungen' })),
    knopf('Ordner wählen …', () => ordnerWaehlen(wert('t-ordner'), (p) => { $('t-ordner').value = p; })));
  const art = el('select', { id: 't-art', onchange: () => { s3Teil.hidden = art.value !== 's3'; ordnerTeil.hidden = art.value === 's3'; } },
    el('option', { value: 'ordner', selected: !t.s3 }, 'Ordner'), el('option', { value: 's3', selected: t.s3 }, 'S3-Bucket'));
  s3Teil.hidden = !t.s3;
  ordnerTeil.hidden = t.s3;
  const angaben = () => ({ id: t.id, name: wert('t-name'), s3: art.value === 's3', ordner: wert('t-ordner'), s3Server: wert('t-server'),
    s3Bucket: wert('t-bucket'), s3Praefix: wert('t-praefix'), s3Zugang: wert('t-zugang'), s3Kennwort: wert('t-geheim'),
    sperreTage: Number(wert('t-sperre')), sperreStreng: haken('t-streng'), maxMbit: Number(wert('t-mbit')), standard: haken('t-standard') });
  zeige(el('section', {}, el('h2', { text: t.id ? 'Speicherort „' + t.name + '“' : 'Neuer Speicherort' }),
    feld('Name', el('input', { type: 'text', id: 't-name', value: t.name })),
    feld('Art', art), ordnerTeil, s3Teil,
    feld('Standard für neue Zeitpläne', el('input', { type: 'checkbox', id: 't-standard', checked: t.standard })),
    el('div', { class: 'knopfreihe' },
      knopf('Speichern', () => tu(async () => {
        await api('speicherort', angaben());
        melde('Speicherort gespeichert.', true);
        speicherorte();
      })),
      knopf('Testen', () => tu(async () => { melde((await api('speicherort/testen', angaben())).detail, true); })),
      knopf('Zurück', () => wechsle('speicherorte')))));
}

async function images(t) {
  const liste = await api('speicherort/images?id=' + encodeURIComponent(t.id));
  zeige(el('section', {}, el('h2', { text: 'Sicherungen in „' + t.name + '“' }),
    liste.length === 0 ? el('p', { text: 'Keine .dsnap-Dateien gefunden.' }) :
      el('table', {}, el('tr', {}, el('th', { text: 'Datei' }), el('th', { text: 'Größe' }), el('th', { text: 'Geändert' }), el('th')),
        liste.map((i) => el('tr', {}, el('td', { text: i.name }), el('td', { text: groesse(i.size) }), el('td', { text: zeit(i.modified) }),
          el('td', {}, knopf('Durchsehen', () => oeffne({ speicherort: t.id, name: i.name }), 'link'))))),
    el('div', { class: 'knopfreihe' }, knopf('Zurück', () => wechsle('speicherorte')))));
}

// ---- Durchsehen: Sicherung öffnen, Volume wählen, Ordner ansehen, herunterladen, zurückspielen

function oeffne(quelle, passwort) {
  for (const b of document.querySelectorAll('nav button[data-view]')) b.classList.toggle('aktiv', b.dataset.view === 'durchsehen');
  melde('');
  api('oeffnen', Object.assign({}, quelle, passwort ? { passwort } : {}))
    .then((o) => { ansicht = Object.assign(o, { quelle, passwort, vol: 0 }); liste('-1'); })
    .catch((f) => {
      if (!f.needsPassword) { melde(f.message); return; }
      passwortFragen(f.message, (pw) => oeffne(quelle, pw));
    });
}

function passwortFragen(text, weiter) {
  zeige(el('section', {}, el('h2', { text: 'Passwort nötig' }), el('p', { text: text }),
    feld('Passwort der Sicherung', el('input', { type: 'password', id: 'b-passwort', autocomplete: 'off' })),
    el('div', { class: 'knopfreihe' }, knopf('Öffnen', () => weiter(wert('b-passwort'))))));
}

async function durchsehen() {
  if (ansicht) { liste('-1'); return; }
  zeige(el('section', {}, el('h2', { text: 'Durchsehen' }),
    el('p', { text: 'Eine Sicherung unter „Zeitpläne“ → Sicherungen oder „Speicherorte“ → Sicherungen wählen.' })));
}

function liste(id) {
  const a = ansicht;
  api('liste?ansicht=' + a.ansicht + '&vol=' + a.vol + '&id=' + id).then((d) => {
    const link = (e) => '/api/herunterladen?ansicht=' + a.ansicht + '&vol=' + a.vol + '&id=' + e.id;
    const ordner = d.pfad[d.pfad.length - 1];
    zeige(el('section', {}, el('h2', { text: a.title }),
      el('p', { class: 'klein', text: (a.datei ? 'Dateisicherung von ' + a.quellen : 'Datenträger') + ' · ' + (a.computer || '') + ' · erstellt ' + zeit(a.erstellt) }),
      a.volumes.length > 1 ? feld('Volume', el('select', { onchange: (ev) => { a.vol = Number(ev.target.value); liste('-1'); } },
        a.volumes.map((v) => el('option', { value: v.nummer, selected: v.nummer === a.vol }, v.name + ' (' + v.typ + ')' + (v.gesperrt ? ' – verschlüsselt' : ''))))) : null,
      el('p', {}, d.pfad.map((p, i) => [i > 0 ? ' › ' : '', knopf(p.name || 'Anfang', () => liste(p.id), 'link')])),
      el('table', {}, el('tr', {}, el('th'), el('th', { text: 'Name' }), el('th', { text: 'Größe' }), el('th', { text: 'Geändert' }), el('th')),
        d.eintraege.map((e) => el('tr', {},
          el('td', {}, el('input', { type: 'checkbox', class: 'auswahl', value: e.id })),
          el('td', {}, e.ordner ? knopf(e.name + '/', () => liste(e.id), 'link') : e.name),
          el('td', { text: e.ordner ? '' : groesse(e.groesse) }), el('td', { text: zeit(e.geaendert) }),
          el('td', {}, el('a', { href: link(e) }, e.ordner ? 'als ZIP' : 'Herunterladen'))))),
      el('div', { class: 'knopfreihe' },
        el('a', { href: link(ordner) }, 'Diesen Ordner als ZIP'),
        knopf('Auswahl wiederherstellen …', () => zurueckspielen(false)),
        knopf('Alles wiederherstellen …', () => zurueckspielen(true)))));
  }).catch((f) => {
    if (f.needsPassword) passwortFragen(f.message, (pw) => oeffne(a.quelle, pw));
    else melde(f.message);
  });
}

function zurueckspielen(alles) {
  const a = ansicht;
  const ids = alles ? [] : [...document.querySelectorAll('input.auswahl:checked')].map((c) => Number(c.value));
  if (!alles && ids.length === 0) { melde('Bitte zuerst Einträge auswählen.'); return; }
  const original = el('input', { type: 'checkbox', id: 'r-original', checked: a.zurueck });
  dialog(el('h2', { text: alles ? 'Alles wiederherstellen' : ids.length + ' Einträge wiederherstellen' }),
    a.zurueck ? feld('An den ursprünglichen Ort', original) : null,
    feld('Zielordner', el('input', { type: 'text', id: 'r-ziel' })),
    knopf('Ordner wählen …', () => {
      const d = $('dialog').firstChild;
      ordnerWaehlen('', (p) => { $('dialog').replaceChildren(d); $('dialog').hidden = false; $('r-ziel').value = p; });
    }),
    feld('Vorhandene Dateien überschreiben', el('input', { type: 'checkbox', id: 'r-ueber' })),
    el('div', { class: 'knopfreihe' },
      knopf('Wiederherstellen', () => tu(async () => {
        await api('wiederherstellen', { ansicht: a.ansicht, vol: a.vol, ids, original: a.zurueck && haken('r-original'),
          ziel: wert('r-ziel'), ueberschreiben: haken('r-ueber') });
        schliesseDialog();
        ansicht = null;
        wechsle('status');
      })),
      knopf('Abbrechen', schliesseDialog)));
}

// ---- Protokolle

async function protokolle() {
  const liste = await api('protokolle');
  const text = el('pre', { hidden: true });
  zeige(el('section', {}, el('h2', { text: 'Protokolle' }),
    liste.length === 0 ? el('p', { text: 'Noch keine Protokolle.' }) :
      el('table', {}, liste.map((p) => el('tr', {},
        el('td', {}, knopf(p.name, () => tu(async () => { text.textContent = await api('protokoll?datei=' + encodeURIComponent(p.name)); text.hidden = false; }), 'link')),
        el('td', { text: zeit(p.time) }), el('td', { text: groesse(p.size) })))),
    text));
}

// ---- Übersicht

async function uebersicht() {
  const [u, orte] = await Promise.all([api('uebersicht'), api('speicherorte')]);
  const stand = ['ok', 'warnung', 'fehler'];
  zeige(el('section', {}, el('h2', { text: 'Übersicht aller Geräte' }),
    el('p', { class: 'klein', text: 'Jedes Gerät legt seinen Statusbericht im gewählten Speicherort ab; die Übersicht zeigt alle Berichte dort.' }),
    feld('Speicherort für die Berichte', el('select', { id: 'u-ort' }, el('option', { value: '' }, '– keiner –'),
      orte.map((o) => el('option', { value: o.id, selected: o.id === u.speicherort }, o.name)))),
    feld('Dieses Gerät meldet sich nach jedem Lauf', el('input', { type: 'checkbox', id: 'u-melden', checked: u.melden })),
    el('div', { class: 'knopfreihe' },
      knopf('Speichern', () => tu(async () => { await api('uebersicht/einstellungen', { speicherort: wert('u-ort'), melden: haken('u-melden') }); melde('Gespeichert.', true); })),
      knopf('Jetzt melden', () => tu(async () => { await api('uebersicht/melden', {}); melde('Bericht abgelegt.', true); uebersicht(); })))),
  el('section', {},
    !u.lizenziert ? el('p', { text: 'Die Übersicht aller Geräte ist eine Pro-Funktion – dafür ist eine Lizenz nötig.' }) :
      [u.fehler ? el('p', { class: 'fehler', text: u.fehler }) : null,
        u.nichtLesbar.length ? el('p', { class: 'warnung', text: 'Nicht lesbar: ' + u.nichtLesbar.join(', ') }) : null,
        el('table', {}, el('tr', {}, el('th', { text: 'Gerät' }), el('th', { text: 'Stand' }), el('th', { text: 'Gemeldet' }), el('th', { text: 'Letzter Erfolg' }), el('th', { text: 'Zeitpläne' })),
          u.einzeln.map((g) => el('tr', {},
            el('td', {}, g.pc, el('div', { class: 'klein', text: g.windows + ' · ' + g.version })),
            el('td', { class: stand[g.stand], text: g.standText }), el('td', { text: zeit(g.gemeldet) }), el('td', { text: zeit(g.letzterErfolg) }),
            el('td', {}, g.zeitplaene.map((j) => el('div', { class: j.ueberfaellig || !j.ok ? 'fehler' : '' },
              j.name + ' (' + j.wann + (j.aktiv ? '' : ', aus') + '): ' + (j.ergebnis || '–'))))))),
      ]));
}

// ---- Einstellungen

async function einstellungen() {
  const e = await api('einstellungen');
  zeige(el('section', {}, el('h2', { text: 'Gerät' }),
    feld('Gerätename', el('input', { type: 'text', id: 'e-geraet', value: e.computer })),
    el('div', { class: 'knopfreihe' }, knopf('Speichern', () => tu(async () => {
      await api('einstellungen', { geraet: wert('e-geraet') });
      $('geraet').textContent = wert('e-geraet');
      melde('Gerätename gespeichert.', true);
    }))),
    el('p', { class: 'klein', text: 'Version ' + e.version + ' · ' + e.system + ' · Konfiguration in ' + e.configDir })),
  el('section', {}, el('h2', { text: 'Lizenz' }),
    el('p', { class: e.lizenz.licensed ? 'ok' : '', text: e.lizenz.text }),
    feld('Lizenzdatei einspielen', el('input', { type: 'file', id: 'e-lizenz', accept: '.lic,text/plain', onchange: (ev) => tu(async () => {
      const datei = ev.target.files[0];
      if (!datei) return;
      const l = await api('lizenz', await datei.text());
      melde(l.text, l.licensed);
      einstellungen();
    }) }))),
  el('section', {}, el('h2', { text: 'Kennwort ändern' }),
    feld('Bisheriges Kennwort', el('input', { type: 'password', id: 'e-alt', autocomplete: 'current-password' })),
    feld('Neues Kennwort', el('input', { type: 'password', id: 'e-neu', autocomplete: 'new-password' })),
    feld('Neues Kennwort wiederholen', el('input', { type: 'password', id: 'e-neu2', autocomplete: 'new-password' })),
    el('div', { class: 'knopfreihe' }, knopf('Ändern', () => tu(async () => {
      if (wert('e-neu') !== wert('e-neu2')) throw new Error('Die neuen Kennwörter stimmen nicht überein.');
      await api('kennwort', { alt: wert('e-alt'), neu: wert('e-neu') });
      melde('Kennwort geändert.', true);
      einstellungen();
    })))));
}

// ------------------------------------------------------------------ Start

for (const b of document.querySelectorAll('nav button[data-view]')) b.addEventListener('click', () => wechsle(b.dataset.view));
$('abmelden').addEventListener('click', () => tu(async () => { await api('abmelden', {}); ansicht = null; start(); }));
tu(start);
