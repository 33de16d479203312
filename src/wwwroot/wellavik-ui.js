// wellavik-ui: die Seitenschicht des Browser-Hosts. Sie legt je Fläche eine Leinwand in ein
// Element der Seite, zeichnet, was C# schickt, und reiht die Eingaben der Seite als Sätze aus
// zehn Zahlen ein, die der Takt mit holeEreignisse abholt. Jede Kennung ist seitenweit
// (Hostplatz × 64 + Fläche). Ohne Abhängigkeiten, ohne Bauschritt.

/** Ab dieser Nummer gehören Dateien zu einer Ablage statt zu einer Anfrage. */
const ABLAGE = 1073741824;

/** Die Plätze, an denen je Satzart ein Textindex steht. */
const TEXTPLAETZE = { 9: [2], 11: [2], 12: [2], 13: [2], 17: [6], 23: [7], 29: [6, 7] };

/** effectAllowed als Bits: Kopieren 1, Verschieben 2, Verknüpfen 4. */
const ERLAUBT = { none: 0, copy: 1, move: 2, link: 4, copyMove: 3, copyLink: 5, linkMove: 6, all: 7, uninitialized: 7 };

const ZEIGERART = { mouse: 0, touch: 1, pen: 2 };

/** Offene Flächen nach seitenweiter Kennung. */
const flaechen = new Map();
/** KeyboardEvent.code → Tastennummer. */
const tasten = new Map();
/** Elemente, deren position die Schicht auf relative gesetzt hat, mit dem alten Wert. */
const positionen = new Map();
let takt = null;

export function verbinde(rueckruf) {
    takt = rueckruf;
}

export function setzeTasten(codes, nummern) {
    tasten.clear();
    for (let i = 0; i < codes.length; i++) if (codes[i]) tasten.set(codes[i], nummern[i]);
}

// ---------------------------------------------------------------- Sätze und Texte

function umschalter(e) {
    return (e.shiftKey ? 1 : 0) | (e.ctrlKey ? 2 : 0) | (e.altKey ? 4 : 0) | (e.metaKey ? 8 : 0);
}

/** Reiht einen Satz ein; felder setzt einzelne Plätze, Textplätze ohne Text sind -1. */
function melde(f, art, felder, zeit = performance.now(), mod = 0) {
    const satz = [art, zeit, 0, 0, 0, 0, 0, 0, mod, 0];
    for (const platz of TEXTPLAETZE[art] || []) satz[platz] = -1;
    for (const platz in felder) satz[platz] = +felder[platz] || 0;
    f.reihe.push(satz);
    fordere(f);
}

/** Wie melde, mit Zeit und Umschaltern aus dem Ereignis. */
function meldeVon(f, art, e, felder, extra = 0) {
    melde(f, art, felder, e.timeStamp, umschalter(e) | extra);
}

/** Legt einen Text in die Liste der Fläche und gibt seinen Index. */
function text(f, inhalt) {
    const index = f.textNr;
    f.textNr = index >= 0x7fffffff ? 0 : index + 1;
    f.texte.set(index, String(inhalt));
    return index;
}

/** Ein Bild anfordern, höchstens eins je Fläche. */
function fordere(f) {
    if (f.bild) return;
    f.bild = requestAnimationFrame(zeit => {
        f.bild = 0;
        if (takt && flaechen.get(f.id) === f) takt(f.id, zeit);
    });
}

/** Die Lage eines Ereignisses in CSS-Pixeln der Leinwand. */
function lage(f, e) {
    const r = f.leinwand.getBoundingClientRect();
    return [e.clientX - r.left, e.clientY - r.top];
}

/** Gehört das Element zur Fläche (Leinwand, Textfeld, Spiegel)? */
function innen(f, el) {
    return !!el && (el === f.leinwand || el === f.feld || f.spiegel.contains(el));
}

export function fordereBildAn(id) {
    const f = flaechen.get(id);
    if (f) fordere(f);
}

export function holeEreignisse(id, ziel) {
    const f = flaechen.get(id);
    if (!f) return 0;
    // Die Texte des vorigen Stapels sind verarbeitet.
    for (const index of f.ausgegeben) f.texte.delete(index);
    f.ausgegeben = [];
    const anzahl = Math.min(f.reihe.length, Math.floor(ziel.length / 10));
    if (anzahl > 0) {
        const werte = new Float64Array(anzahl * 10);
        for (let i = 0; i < anzahl; i++) {
            const satz = f.reihe[i];
            werte.set(satz, i * 10);
            for (const platz of TEXTPLAETZE[satz[0]] || []) if (satz[platz] >= 0) f.ausgegeben.push(satz[platz]);
        }
        f.reihe.splice(0, anzahl);
        ziel.set(werte, 0);
    }
    if (f.reihe.length) fordere(f);
    return anzahl * 10;
}

export function holeText(id, index) {
    return flaechen.get(id)?.texte.get(index) ?? null;
}

// ---------------------------------------------------------------- Öffnen und Schließen

export function oeffne(id, elementId) {
    schliesse(id);
    const element = document.getElementById(elementId);
    if (!element) throw new Error(`wellavik-ui: kein Element "${elementId}"`);
    const ab = new AbortController();
    const signal = ab.signal;
    const f = {
        id, element, ab, reihe: [], texte: new Map(), textNr: 0, ausgegeben: [], bild: 0,
        knoepfe: new Map(), fokus: false, komponiert: false, wirkung: null, ablageNr: 0,
        dateien: new Map(), waehler: new Set(), druck: new Map(), rahmen: null,
        knoten: new Map(), eingetreten: false
    };
    // Textfeld und Spiegel liegen absolut über der Leinwand.
    if (getComputedStyle(element).position === 'static') {
        positionen.set(element, element.style.position);
        element.style.position = 'relative';
    }

    const leinwand = f.leinwand = document.createElement('canvas');
    leinwand.tabIndex = 0;
    leinwand.style.cssText = 'display:block;width:100%;height:100%;touch-action:none;outline:none;'
        + 'user-select:none;-webkit-user-select:none;-webkit-tap-highlight-color:transparent;visibility:hidden';

    // Das verborgene Textfeld für Tippen und IME; sichtbar nur über dem Caret.
    const feld = f.feld = document.createElement('textarea');
    feld.tabIndex = -1;
    for (const [name, wert] of [['autocomplete', 'off'], ['autocorrect', 'off'], ['autocapitalize', 'off'], ['spellcheck', 'false']])
        feld.setAttribute(name, wert);
    feld.style.cssText = 'position:absolute;display:none;margin:0;padding:0;border:0;outline:none;resize:none;'
        + 'overflow:hidden;white-space:pre;background:transparent;color:transparent;caret-color:transparent;'
        + 'pointer-events:none;opacity:0;z-index:1';

    // Der Spiegel der Barriere: Eintritt, zwei Ansagen, die Wurzel mit den Knoten.
    const spiegel = f.spiegel = document.createElement('div');
    spiegel.style.cssText = 'position:absolute;left:0;top:0;pointer-events:none;overflow:clip;color:transparent;z-index:1';
    const eintritt = f.eintritt = document.createElement('div');
    eintritt.tabIndex = 0;
    eintritt.setAttribute('aria-label', 'Barrierefreie Bedienung');
    eintritt.style.cssText = 'position:absolute;left:0;top:0;width:1px;height:1px;overflow:hidden';
    f.ansagen = [1, 2].map(stufe => {
        const ansage = document.createElement('div');
        ansage.setAttribute('aria-live', stufe === 2 ? 'assertive' : 'polite');
        ansage.setAttribute('aria-atomic', 'true');
        ansage.style.cssText = 'position:absolute;width:1px;height:1px;overflow:hidden;clip-path:inset(50%)';
        return ansage;
    });
    const wurzel = f.wurzel = document.createElement('div');
    wurzel._x = wurzel._y = 0;
    wurzel.style.cssText = 'position:absolute;left:0;top:0;width:100%;height:100%';
    spiegel.append(eintritt, ...f.ansagen, wurzel);

    // Die Probe liest env(safe-area-inset-*) und die Akzentfarbe.
    const probe = f.probe = document.createElement('div');
    probe.setAttribute('aria-hidden', 'true');
    probe.style.cssText = 'position:absolute;left:0;top:0;width:0;height:0;overflow:hidden;visibility:hidden;'
        + 'pointer-events:none;padding:env(safe-area-inset-top,0px) env(safe-area-inset-right,0px) '
        + 'env(safe-area-inset-bottom,0px) env(safe-area-inset-left,0px)';
    if (CSS.supports('color', 'AccentColor')) probe.style.color = 'AccentColor';

    element.append(leinwand, feld, spiegel, probe);
    flaechen.set(id, f);

    const an = (ziel, art, handler, optionen) => ziel.addEventListener(art, handler, { signal, ...optionen });

    // Zeiger
    const zeiger = art => e => {
        if (art === 1) try { leinwand.setPointerCapture(e.pointerId); } catch { }
        const vorher = f.knoepfe.get(e.pointerId);
        f.knoepfe.set(e.pointerId, e.buttons);
        // Eine Bewegung trägt eine Taste nur, wenn sich die gedrückten Tasten geändert haben.
        const knopf = art === 2 ? (vorher !== undefined && vorher !== e.buttons ? e.button : -1) : e.button;
        if (art >= 3) f.knoepfe.delete(e.pointerId);
        const [x, y] = lage(f, e);
        meldeVon(f, art, e, { 2: e.pointerId, 3: ZEIGERART[e.pointerType] ?? 0, 4: x, 5: y, 6: e.buttons, 7: knopf, 9: e.pressure });
    };
    ['pointerdown', 'pointermove', 'pointerup', 'pointercancel', 'pointerleave']
        .forEach((art, i) => an(leinwand, art, zeiger(i + 1)));
    an(leinwand, 'contextmenu', e => e.preventDefault());
    an(leinwand, 'wheel', e => {
        e.preventDefault();
        const [x, y] = lage(f, e);
        meldeVon(f, 6, e, { 3: e.deltaMode, 4: x, 5: y, 6: e.deltaX, 7: e.deltaY });
    }, { passive: false });

    // Tasten auf Leinwand und Textfeld
    const taste = runter => e => {
        if (e.isComposing || e.keyCode === 229) return;
        const nummer = tasten.get(e.code) || 0;
        meldeVon(f, runter ? 7 : 8, e, { 2: nummer }, e.repeat ? 16 : 0);
        const zeichen = [...e.key].length === 1 && !e.metaKey && (!e.ctrlKey || e.altKey);
        const einfuegen = (e.ctrlKey || e.metaKey) && (e.code === 'KeyV' || /^[vV]$/.test(e.key))
            || e.shiftKey && e.code === 'Insert';
        // Ohne Textfeld kommt der Text aus der Taste selbst.
        if (runter && zeichen && e.target === leinwand) meldeVon(f, 9, e, { 2: text(f, e.key) }, 0);
        // Zeichen, tote Tasten und Einfügen bleiben dem Browser, sonst gäbe es kein input/paste.
        if (nummer && !zeichen && !einfuegen && e.key !== 'Dead') e.preventDefault();
    };
    for (const ziel of [leinwand, feld]) {
        an(ziel, 'keydown', taste(true));
        an(ziel, 'keyup', taste(false));
        an(ziel, 'paste', e => {
            e.preventDefault();
            meldeVon(f, 13, e, { 2: text(f, e.clipboardData?.getData('text/plain') ?? '') });
        });
    }

    // Text und Komposition aus dem Textfeld
    an(feld, 'input', e => {
        if (e.isComposing || f.komponiert) return;
        const inhalt = feld.value;
        feld.value = '';
        if (inhalt) melde(f, 9, { 2: text(f, inhalt) }, e.timeStamp);
    });
    an(feld, 'compositionstart', e => {
        f.komponiert = true;
        melde(f, 10, {}, e.timeStamp);
    });
    an(feld, 'compositionupdate', e => {
        const inhalt = e.data ?? '';
        melde(f, 11, { 2: text(f, inhalt), 3: inhalt.length }, e.timeStamp);
    });
    an(feld, 'compositionend', e => {
        f.komponiert = false;
        feld.value = '';
        melde(f, 12, { 2: text(f, e.data ?? '') }, e.timeStamp);
    });

    // Fokus der Fläche als Ganzes: Wechsel zwischen Leinwand, Feld und Spiegel zählen nicht.
    for (const ziel of [leinwand, feld, spiegel]) {
        an(ziel, 'focusin', e => {
            if (!f.fokus) { f.fokus = true; melde(f, 15, {}, e.timeStamp); }
        });
        an(ziel, 'focusout', e => {
            if (f.fokus && !innen(f, e.relatedTarget)) { f.fokus = false; melde(f, 16, {}, e.timeStamp); }
        });
    }

    // Vom Spiegel zurück: Eintritt, Fokus und Aktion eines Knotens.
    const knotenVon = el => el?.closest?.('[data-k]');
    an(spiegel, 'focusin', e => {
        const k = knotenVon(e.target);
        // Der Eintritt oder der erste Schritt in den Spiegel schaltet die Barriere ein.
        if (e.target === eintritt || !f.eingetreten) melde(f, 18, {}, e.timeStamp);
        f.eingetreten = true;
        if (k) melde(f, 20, { 2: +k.dataset.k }, e.timeStamp);
    });
    an(spiegel, 'click', e => {
        const k = knotenVon(e.target);
        if (k) meldeVon(f, 19, e, { 2: +k.dataset.k });
        else if (e.target === eintritt) melde(f, 18, {}, e.timeStamp);
    });
    an(spiegel, 'keydown', e => {
        const k = knotenVon(e.target);
        if (k && (e.key === 'Enter' || e.key === ' ') && e.target === k) {
            e.preventDefault();
            meldeVon(f, 19, e, { 2: +k.dataset.k });
        }
    });

    // Ziehen und Ablegen
    const arten = dt => {
        const typen = Array.from(dt?.types || []);
        return (typen.includes('Files') ? 1 : 0) | (typen.includes('text/plain') ? 2 : 0) | (typen.includes('text/uri-list') ? 4 : 0);
    };
    const erlaubt = dt => ERLAUBT[dt?.effectAllowed] ?? 7;
    an(leinwand, 'dragenter', e => e.preventDefault());
    an(leinwand, 'dragover', e => {
        e.preventDefault();
        const [x, y] = lage(f, e);
        if (f.wirkung && e.dataTransfer) e.dataTransfer.dropEffect = f.wirkung;
        meldeVon(f, 27, e, { 4: x, 5: y, 6: arten(e.dataTransfer), 9: erlaubt(e.dataTransfer) });
    });
    an(leinwand, 'dragleave', e => {
        if (innen(f, e.relatedTarget)) return;
        f.wirkung = null;
        const [x, y] = lage(f, e);
        meldeVon(f, 28, e, { 4: x, 5: y });
    });
    an(leinwand, 'drop', e => {
        e.preventDefault();
        f.wirkung = null;
        // Erst alles Gleichzeitige lesen: nach dem Handler ist die DataTransfer leer.
        const dt = e.dataTransfer;
        const [x, y] = lage(f, e);
        const zeit = e.timeStamp, mod = umschalter(e);
        const klartext = dt?.getData('text/plain') || '', adressen = dt?.getData('text/uri-list') || '';
        const wirkungen = erlaubt(dt);
        const dateien = Array.from(dt?.files || []);
        const nummer = ABLAGE + (f.ablageNr++ % ABLAGE);
        liesDateien(dateien).then(inhalte => {
            if (flaechen.get(id) !== f) return;
            meldeDateien(f, nummer, dateien, inhalte, zeit, mod);
            melde(f, 29, {
                2: nummer, 4: x, 5: y, 6: klartext ? text(f, klartext) : -1,
                7: adressen ? text(f, adressen) : -1, 9: wirkungen
            }, zeit, mod);
        });
    });

    // Größe und Pixelverhältnis
    f.beobachter = new ResizeObserver(() => groesse(f));
    f.beobachter.observe(leinwand);
    const aufloesung = () => matchMedia(`(resolution: ${devicePixelRatio}dppx)`)
        .addEventListener('change', () => { groesse(f); aufloesung(); }, { once: true, signal });
    aufloesung();

    // Einzüge: sichere Bereiche und Bildschirmtastatur
    an(window, 'resize', () => einzuege(f));
    if (window.visualViewport) {
        an(visualViewport, 'resize', () => einzuege(f));
        an(visualViewport, 'scroll', () => einzuege(f));
    }

    // Sichtbarkeit, Vollbild, Darstellung
    an(document, 'visibilitychange', () => melde(f, 22, { 2: document.hidden ? 0 : 1 }));
    an(document, 'fullscreenchange', () => melde(f, 30, { 2: document.fullscreenElement?.contains(leinwand) ? 1 : 0 }));
    f.medien = ['(prefers-color-scheme: dark)', '(prefers-contrast: more)', '(prefers-reduced-motion: reduce)'].map(abfrage => {
        const m = matchMedia(abfrage);
        an(m, 'change', () => darstellung(f));
        return m;
    });

    // Alles einmal beim Öffnen melden.
    groesse(f);
    einzuege(f);
    melde(f, 22, { 2: document.hidden ? 0 : 1 });
    darstellung(f);
}

function groesse(f) {
    const r = f.leinwand.getBoundingClientRect();
    const dpr = window.devicePixelRatio || 1;
    // Der Spiegel deckt die Leinwand.
    const s = f.spiegel.style;
    s.left = f.leinwand.offsetLeft + 'px';
    s.top = f.leinwand.offsetTop + 'px';
    s.width = r.width + 'px';
    s.height = r.height + 'px';
    if (r.width === f.breite && r.height === f.hoehe && dpr === f.dpr) return;
    f.breite = r.width;
    f.hoehe = r.height;
    f.dpr = dpr;
    melde(f, 14, { 3: dpr, 6: r.width, 7: r.height });
}

function einzuege(f) {
    const s = getComputedStyle(f.probe);
    const v = window.visualViewport;
    // Die Tastatur ist, was unten vom sichtbaren Ausschnitt fehlt (ohne Zoom).
    const tastatur = v && Math.abs(v.scale - 1) < 0.01 ? Math.max(0, Math.round(innerHeight - v.height - v.offsetTop)) : 0;
    const werte = [s.paddingTop, s.paddingRight, s.paddingBottom, s.paddingLeft].map(w => parseFloat(w) || 0);
    const schluessel = werte.join() + ',' + tastatur;
    if (schluessel === f.einzug) return;
    f.einzug = schluessel;
    melde(f, 21, { 2: werte[0], 3: werte[1], 6: werte[2], 7: werte[3], 4: tastatur });
}

function darstellung(f) {
    const [dunkel, kontrast, ruhig] = f.medien;
    const akzent = f.probe.style.color ? getComputedStyle(f.probe).color : '';
    // Mehrere Abfragen ändern sich oft zugleich: nur Neues melden.
    const schluessel = [dunkel.matches, kontrast.matches, ruhig.matches, akzent].join();
    if (schluessel === f.darstellung) return;
    f.darstellung = schluessel;
    melde(f, 17, { 2: dunkel.matches ? 1 : 0, 3: kontrast.matches ? 1 : 0, 6: akzent ? text(f, akzent) : -1, 7: ruhig.matches ? 1 : 0 });
}

export function schliesse(id) {
    const f = flaechen.get(id);
    if (!f) return;
    flaechen.delete(id);
    f.ab.abort();
    f.beobachter.disconnect();
    if (f.bild) cancelAnimationFrame(f.bild);
    entferneDruck(f);
    for (const el of [f.leinwand, f.feld, f.spiegel, f.probe, ...f.waehler]) el.remove();
    // Die letzte Fläche im Element gibt dessen position zurück.
    if (positionen.has(f.element) && ![...flaechen.values()].some(g => g.element === f.element)) {
        f.element.style.position = positionen.get(f.element);
        positionen.delete(f.element);
    }
}

export function zeige(id) {
    const f = flaechen.get(id);
    if (f) f.leinwand.style.visibility = '';
}

// ---------------------------------------------------------------- Zeichnen

export function zeichne(id, breite, hoehe, rechtecke, rgba) {
    const f = flaechen.get(id);
    if (!f) return;
    const l = f.leinwand;
    // Größe nur bei Änderung setzen, das leert die Leinwand.
    if (l.width !== breite) l.width = breite;
    if (l.height !== hoehe) l.height = hoehe;
    const kontext = f.kontext ??= l.getContext('2d');
    const r = rechtecke.slice();
    const gesamt = rgba.length;
    for (let i = 0, stelle = 0; i + 3 < r.length; i += 4) {
        const w = r[i + 2], h = r[i + 3], laenge = w * h * 4;
        if (w <= 0 || h <= 0) continue;
        if (stelle + laenge > gesamt) break;
        // Eine Kopie je Rechteck: die Ansicht gilt nur während des Aufrufs.
        const teil = rgba.slice(stelle, stelle + laenge);
        kontext.putImageData(new ImageData(new Uint8ClampedArray(teil.buffer, teil.byteOffset, laenge), w, h), r[i], r[i + 1]);
        stelle += laenge;
    }
}

export function setzeCursor(id, css) {
    const f = flaechen.get(id);
    if (f) f.leinwand.style.cursor = css;
}

// ---------------------------------------------------------------- Texteingabe, Zwischenablage, Fenster

export function setzeTexteingabe(id, modus, x, y, breite, hoehe) {
    const f = flaechen.get(id);
    if (!f) return;
    const feld = f.feld;
    const aktiv = document.activeElement;
    if (!modus) {
        // Fokus zurück an die Leinwand, wenn das Feld ihn hatte.
        if (aktiv === feld) f.leinwand.focus({ preventScroll: true });
        feld.style.display = 'none';
        feld.value = '';
        return;
    }
    const s = feld.style;
    s.left = f.leinwand.offsetLeft + x + 'px';
    s.top = f.leinwand.offsetTop + y + 'px';
    s.width = Math.max(1, breite) + 'px';
    s.height = Math.max(1, hoehe) + 'px';
    s.fontSize = s.lineHeight = Math.max(1, hoehe) + 'px';
    // Kennwort: Zeichen verdeckt, ohne Vorschläge.
    s.webkitTextSecurity = modus === 2 ? 'disc' : '';
    s.display = 'block';
    // Den Fokus nur innerhalb der Fläche (oder vom leeren Dokument) holen.
    if (aktiv !== feld && (!aktiv || aktiv === document.body || innen(f, aktiv))) feld.focus({ preventScroll: true });
}

export function setzeTastatur(id, eingabemodus, eingabetaste) {
    const f = flaechen.get(id);
    if (!f) return;
    f.feld.setAttribute('inputmode', eingabemodus);
    f.feld.setAttribute('enterkeyhint', eingabetaste);
}

export function schreibeZwischenablage(id, inhalt) {
    // Ersatzweg über das copy-Ereignis, wo die Clipboard-API fehlt oder ablehnt.
    const ersatz = () => {
        const kopie = e => { e.clipboardData.setData('text/plain', inhalt); e.preventDefault(); };
        document.addEventListener('copy', kopie, { once: true });
        try { document.execCommand('copy'); } catch { }
        document.removeEventListener('copy', kopie);
    };
    if (navigator.clipboard?.writeText) navigator.clipboard.writeText(inhalt).catch(ersatz);
    else ersatz();
}

export function setzeTitel(id, titel) {
    document.title = titel;
}

export function setzeVollbild(id, an) {
    const f = flaechen.get(id);
    if (!f) return;
    if (an) f.element.requestFullscreen?.().catch(() => { });
    else if (document.fullscreenElement) document.exitFullscreen().catch(() => { });
}

export function setzeAblagewirkung(id, wirkung) {
    const f = flaechen.get(id);
    if (f) f.wirkung = wirkung;
}

// ---------------------------------------------------------------- Pipette

export function kannPipette() {
    return 'EyeDropper' in window;
}

export function pipette(id, anfrage) {
    const f = flaechen.get(id);
    if (!f) return;
    const nicht = () => { if (flaechen.get(id) === f) melde(f, 26, { 2: anfrage, 3: 0 }); };
    try {
        new EyeDropper().open().then(ergebnis => {
            if (flaechen.get(id) !== f) return;
            const hex = /^#?([0-9a-f]{6})$/i.exec(ergebnis?.sRGBHex || '');
            if (hex) melde(f, 26, { 2: anfrage, 3: 1, 6: parseInt(hex[1], 16) });
            else nicht();
        }, nicht);
    } catch {
        nicht();
    }
}

// ---------------------------------------------------------------- Barriere

export function barriere(id, satz) {
    const f = flaechen.get(id);
    if (!f) return;
    for (const zeile of satz.split('\n')) {
        const t = zeile.split('\t');
        switch (t[0]) {
            case 'W': {
                const w = f.wurzel;
                leereWurzel(w);
                if (t[1]) {
                    w.setAttribute('role', t[1]);
                    if (t[2]) w.setAttribute('aria-label', t[2]);
                    if (t[3]) w.setAttribute('aria-description', t[3]);
                }
                break;
            }
            case 'K':
                knoten(f, t);
                break;
            case 'E': {
                const el = f.knoten.get(+t[1]);
                if (!el) break;
                for (const kind of el.querySelectorAll('[data-k]')) f.knoten.delete(+kind.dataset.k);
                f.knoten.delete(+t[1]);
                el.remove();
                break;
            }
            case 'F': {
                const el = f.knoten.get(+t[1]);
                if (el && document.activeElement === el) el.blur();
                break;
            }
            case 'A': {
                // Leeren, dann setzen: auch eine gleiche Ansage wird neu gesprochen.
                for (const ansage of f.ansagen) ansage.textContent = '';
                f.ansagen[t[1] === '2' ? 1 : 0].textContent = t.slice(2).join(' ');
                break;
            }
            case 'L':
                f.eingetreten = false;
                f.knoten.clear();
                f.wurzel.replaceChildren();
                leereWurzel(f.wurzel);
                break;
        }
    }
}

/** Nimmt der Wurzel Rolle, Namen und Beschreibung. */
function leereWurzel(w) {
    for (const name of ['role', 'aria-label', 'aria-description']) w.removeAttribute(name);
}

/** Die Felder einer K-Zeile. */
const K = {
    id: 1, eltern: 2, stelle: 3, rolle: 4, name: 5, hilfe: 6, bits: 7, wert: 8, min: 9, max: 10, jetzt: 11,
    ebene: 12, position: 13, anzahl: 14, live: 15, x: 16, y: 17, w: 18, h: 19,
    zeilen: 20, spalten: 21, zeile: 22, spalte: 23, beschreibung: 24
};

const KREUZROLLEN = new Set(['checkbox', 'radio', 'switch', 'menuitemcheckbox', 'menuitemradio']);
const WAHLROLLEN = new Set(['option', 'tab', 'treeitem']);
const TEXTROLLEN = new Set(['textbox', 'searchbox']);

function knoten(f, t) {
    const id = +t[K.id];
    let el = f.knoten.get(id);
    if (!el) {
        el = document.createElement('div');
        el.dataset.k = id;
        f.knoten.set(id, el);
    } else {
        for (const name of el.getAttributeNames()) if (name !== 'data-k' && name !== 'style') el.removeAttribute(name);
    }
    const zahl = i => +t[i] || 0;
    const setze = (name, wert) => el.setAttribute(name, wert);
    const rolle = t[K.rolle] || '', bits = zahl(K.bits), wert = t[K.wert] || '';
    if (rolle) setze('role', rolle);
    if (rolle && t[K.name]) setze('aria-label', t[K.name]);
    if (t[K.hilfe]) setze('aria-description', t[K.hilfe]);
    if (!(bits & 1)) setze('aria-disabled', 'true');
    if (bits & 2) setze('tabindex', '0');
    if (bits & 4) setze('aria-selected', 'true');
    else if (WAHLROLLEN.has(rolle)) setze('aria-selected', 'false');
    if (bits & 4096 || KREUZROLLEN.has(rolle)) setze('aria-checked', bits & 16 ? 'mixed' : bits & 8 ? 'true' : 'false');
    else if (bits & 8) setze('aria-checked', 'true');
    if (bits & 64) setze('aria-expanded', bits & 32 ? 'true' : 'false');
    if (bits & 128) setze('aria-readonly', 'true');
    if (bits & 256) setze('aria-multiline', 'true');
    if (bits & 512) setze('aria-multiselectable', 'true');
    if (bits & 32768) setze('aria-haspopup', 'dialog');
    else if (bits & 1024) setze('aria-haspopup', 'true');
    if (bits & 16384) setze('aria-orientation', 'vertical');
    if (wert) setze('aria-valuetext', wert);
    if (bits & 8192) {
        setze('aria-valuemin', zahl(K.min));
        setze('aria-valuemax', zahl(K.max));
        setze('aria-valuenow', zahl(K.jetzt));
    }
    for (const [feld, name] of [[K.ebene, 'aria-level'], [K.position, 'aria-posinset'], [K.anzahl, 'aria-setsize'],
        [K.zeilen, 'aria-rowcount'], [K.spalten, 'aria-colcount'], [K.zeile, 'aria-rowindex'], [K.spalte, 'aria-colindex']])
        if (zahl(feld)) setze(name, zahl(feld));
    const live = zahl(K.live);
    if (live) setze('aria-live', live === 2 ? 'assertive' : 'polite');
    if (t[K.beschreibung]) setze('aria-roledescription', t[K.beschreibung]);

    // Ohne Rolle spricht der Name als Text, Textfelder ihren Wert.
    const inhalt = !rolle ? t[K.name] || '' : TEXTROLLEN.has(rolle) ? wert : '';
    const erster = el.firstChild;
    if (erster && erster.nodeType === 3) {
        if (inhalt) erster.data = inhalt;
        else erster.remove();
    } else if (inhalt) el.prepend(inhalt);

    // Unter den Eltern an der Stelle, ohne das Element unnötig zu bewegen (es behielte sonst den Fokus nicht).
    const eltern = f.knoten.get(zahl(K.eltern)) || f.wurzel;
    const geschwister = [...eltern.children].filter(k => k !== el && k.dataset.k);
    const danach = geschwister[zahl(K.stelle)] || null;
    if (el.parentNode !== eltern || el.nextElementSibling !== danach) eltern.insertBefore(el, danach);

    // Das Rechteck ist in CSS-Pixeln der Fläche; absolut gesetzt zählt es ab den Eltern.
    el._x = zahl(K.x);
    el._y = zahl(K.y);
    el.style.cssText = 'position:absolute;margin:0;box-sizing:border-box;white-space:nowrap;'
        + `width:${Math.max(0, zahl(K.w))}px;height:${Math.max(0, zahl(K.h))}px`;
    rueckeEin(el, eltern);
    for (const kind of el.children) if (kind.dataset.k) rueckeEin(kind, el);
}

function rueckeEin(el, eltern) {
    el.style.left = el._x - (eltern._x || 0) + 'px';
    el.style.top = el._y - (eltern._y || 0) + 'px';
}

// ---------------------------------------------------------------- Dateien

/** Liest die Bytes aller Dateien; eine unlesbare gibt null. */
function liesDateien(dateien) {
    return Promise.all(dateien.map(d => d.arrayBuffer().then(b => new Uint8Array(b), () => null)));
}

/** Behält die gelesenen Dateien und meldet je eine einen Datei-Satz; gibt ihre Zahl. */
function meldeDateien(f, anfrage, dateien, inhalte, zeit, mod) {
    let index = 0;
    dateien.forEach((datei, i) => {
        const daten = inhalte[i];
        if (!daten) return;
        f.dateien.set(anfrage + ':' + index, { daten });
        melde(f, 23, { 2: anfrage, 3: index++, 4: 0, 6: daten.length, 7: text(f, datei.name) }, zeit, mod);
    });
    return index;
}

/** accept aus den Typzeilen: `*` für alle, sonst `name\tmime …\t.ext …`. */
function annahme(typen) {
    const teile = [];
    for (const zeile of (typen || '').split('\n')) {
        if (!zeile) continue;
        if (zeile.trim() === '*') return '';
        const [, mimes = '', endungen = ''] = zeile.split('\t');
        teile.push(...mimes.split(' '), ...endungen.split(' '));
    }
    return teile.filter(Boolean).join(',');
}

export function waehleDateien(id, anfrage, art, typen, mehrfach, vorschlag) {
    const f = flaechen.get(id);
    if (!f) return;
    if (art === 1) {
        // Speichern: ein beschreibbares Ziel, das beim Beenden heruntergeladen wird.
        f.dateien.set(anfrage + ':0', { name: vorschlag || 'unbenannt', teile: [] });
        melde(f, 23, { 2: anfrage, 3: 0, 4: 1, 6: 0, 7: text(f, vorschlag) });
        melde(f, 24, { 2: anfrage, 3: 1 });
        return;
    }
    const wahl = document.createElement('input');
    wahl.type = 'file';
    wahl.multiple = !!mehrfach;
    const accept = annahme(typen);
    if (accept) wahl.accept = accept;
    wahl.style.display = 'none';
    f.waehler.add(wahl);
    const fertig = () => { f.waehler.delete(wahl); wahl.remove(); };
    wahl.addEventListener('change', () => {
        const dateien = Array.from(wahl.files || []);
        fertig();
        liesDateien(dateien).then(inhalte => {
            if (flaechen.get(id) !== f) return;
            const anzahl = meldeDateien(f, anfrage, dateien, inhalte);
            melde(f, 24, { 2: anfrage, 3: anzahl });
        });
    }, { once: true });
    wahl.addEventListener('cancel', () => {
        fertig();
        if (flaechen.get(id) === f) melde(f, 24, { 2: anfrage, 3: -1 });
    }, { once: true });
    f.element.append(wahl);
    wahl.click();
}

export function holeDatei(id, anfrage, index, stelle, ziel) {
    const datei = flaechen.get(id)?.dateien.get(anfrage + ':' + index);
    if (!datei?.daten) return -1;
    const daten = datei.daten;
    if (!(stelle >= 0) || stelle >= daten.length) return 0;
    const anzahl = Math.min(ziel.length, daten.length - stelle);
    ziel.set(daten.subarray(stelle, stelle + anzahl), 0);
    return anzahl;
}

export function schreibeDatei(id, anfrage, index, daten) {
    const datei = flaechen.get(id)?.dateien.get(anfrage + ':' + index);
    if (datei?.teile) datei.teile.push(daten.slice());
}

export function beendeDatei(id, anfrage, index, schreiben) {
    const f = flaechen.get(id);
    const schluessel = anfrage + ':' + index;
    const datei = f?.dateien.get(schluessel);
    if (!datei) return;
    if (!schreiben) {
        if (datei.daten) f.dateien.delete(schluessel);
        return;
    }
    if (!datei.teile) return;
    f.dateien.delete(schluessel);
    // Das Geschriebene geht als Download unter seinem Namen hinaus.
    const adresse = URL.createObjectURL(new Blob(datei.teile));
    const a = document.createElement('a');
    a.href = adresse;
    a.download = datei.name;
    a.click();
    setTimeout(() => URL.revokeObjectURL(adresse), 60000);
}

// ---------------------------------------------------------------- Drucken

export function druckeSeite(id, auftrag, png) {
    const f = flaechen.get(id);
    if (!f) return;
    if (!f.druck.has(auftrag)) f.druck.set(auftrag, []);
    f.druck.get(auftrag).push(png.slice());
}

function entferneDruck(f) {
    const rahmen = f.rahmen;
    if (!rahmen) return;
    f.rahmen = null;
    rahmen.remove();
    for (const adresse of rahmen.adressen) URL.revokeObjectURL(adresse);
}

export function drucke(id, auftrag, titel, breiteMm, hoeheMm) {
    const f = flaechen.get(id);
    if (!f) return;
    const seiten = f.druck.get(auftrag) || [];
    // Nur ein Auftrag ist offen; ältere Seiten verfallen.
    f.druck.clear();
    entferneDruck(f);
    const rahmen = f.rahmen = document.createElement('iframe');
    rahmen.className = 'wellavik-druck';
    rahmen.setAttribute('data-wellavik-druck', auftrag);
    rahmen.setAttribute('aria-hidden', 'true');
    rahmen.tabIndex = -1;
    rahmen.style.cssText = `position:fixed;left:-10000px;top:0;width:${breiteMm}mm;height:${hoeheMm}mm;border:0`;
    rahmen.adressen = [];
    document.body.append(rahmen);
    const doc = rahmen.contentDocument;
    doc.title = titel;
    const stil = doc.createElement('style');
    stil.textContent = `@page { size: ${breiteMm}mm ${hoeheMm}mm; margin: 0 }
html, body { margin: 0; padding: 0 }
img { display: block; width: ${breiteMm}mm; height: ${hoeheMm}mm; break-after: page }
img:last-child { break-after: auto }`;
    doc.head.append(stil);
    const geladen = seiten.map(png => new Promise(fertig => {
        const bild = doc.createElement('img');
        bild.onload = bild.onerror = fertig;
        const adresse = URL.createObjectURL(new Blob([png], { type: 'image/png' }));
        rahmen.adressen.push(adresse);
        bild.src = adresse;
        doc.body.append(bild);
    }));
    Promise.all(geladen).then(() => {
        if (flaechen.get(id) !== f) return;
        let gedruckt = 0;
        if (f.rahmen === rahmen && seiten.length) {
            try { rahmen.contentWindow.print(); gedruckt = 1; } catch { }
        }
        melde(f, 25, { 2: auftrag, 3: gedruckt });
        // Der Rahmen bleibt kurz stehen, dann geht er (oder mit dem nächsten Auftrag).
        setTimeout(() => { if (f.rahmen === rahmen) entferneDruck(f); }, 1000);
    });
}
