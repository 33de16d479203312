// Die Aufgaben der Seitenschicht und des Starts, im Beispiel in headless Chromium.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { starte } = require('./helfer.js');

let beispiel;
before(async () => { beispiel = await starte(); });
after(async () => { await beispiel?.ende(); });

const pixel = (page, x, y) => page.evaluate(([x, y]) =>
  [...document.querySelector('#flaeche canvas').getContext('2d').getImageData(x, y, 1, 1).data], [x, y]);

test('1 Start: die Seitenschicht lädt einmal, ein leeres Element wird abgelehnt', async () => {
  const { page, zeilen } = await beispiel.seite();
  const module = await page.evaluate(() => performance.getEntriesByType('resource').filter(r => r.name.endsWith('/wellavik-ui.js')).length);
  assert.strictEqual(module, 1);
  assert.ok(zeilen.includes('Start: leeres Element abgelehnt'));
});

test('2 Fläche: die Leinwand füllt das Element, der Titel ist der der Fläche', async () => {
  const { page, warte } = await beispiel.seite();
  await warte(/^Fenster: Groesse 640x480/);
  assert.deepStrictEqual(await page.evaluate(() => {
    const leinwand = document.querySelector('#flaeche canvas');
    return [leinwand.clientWidth, leinwand.clientHeight, leinwand.width, leinwand.height, document.title];
  }), [640, 480, 640, 480, 'Wellavik-Beispiel']);
});

test('3 Zeichnen: nach einem Klick hat der Punkt die Farbe des Quadrats', async () => {
  const { page, warte } = await beispiel.seite();
  await warte(/^Fenster: Groesse/);
  await page.mouse.click(100, 120);
  await warte(/^Dispatcher: Quadrat bei 100,120/);
  await page.waitForFunction(() => document.querySelector('#flaeche canvas').getContext('2d').getImageData(100, 120, 1, 1).data[2] === 192);
  assert.deepStrictEqual(await pixel(page, 100, 120), [32, 96, 192, 255]);
  assert.deepStrictEqual(await pixel(page, 300, 300), [240, 240, 240, 255]);
});

test('4 Takt und Dispatcher: die gepostete Arbeit läuft nach dem Druck im nächsten Bild', async () => {
  const { page, zeilen, warte } = await beispiel.seite();
  await warte(/^Fenster: Groesse/);
  await page.mouse.click(50, 60);
  await warte(/^Dispatcher: Quadrat bei 50,60/);
  const runter = zeilen.findIndex(z => z.startsWith('Eingabe: ZeigerRunter x=50 y=60'));
  assert.ok(runter >= 0 && runter < zeilen.indexOf('Dispatcher: Quadrat bei 50,60'));
});

test('5 Zeiger und Rad: Lage, Tasten, Art; Rasten mit Vorzeichen', async () => {
  const { page, warte } = await beispiel.seite();
  await warte(/^Fenster: Groesse/);
  await page.mouse.move(30, 40);
  await warte(/^Eingabe: ZeigerBewegt x=30 y=40 tasten=Keine aktion=Keine zeiger=Maus/);
  await page.mouse.down({ button: 'right' });
  await warte(/^Eingabe: ZeigerRunter x=30 y=40 tasten=Rechts aktion=Rechts zeiger=Maus/);
  await page.mouse.up({ button: 'right' });
  await warte(/^Eingabe: ZeigerHoch x=30 y=40 tasten=Keine aktion=Rechts zeiger=Maus/);
  await page.mouse.wheel(0, 200);
  await warte(/^Eingabe: Rad x=30 y=40 dx=-0 dy=2$/);
  await page.mouse.wheel(0, -100);
  await warte(/^Eingabe: Rad .* dy=-1$/);
});

test('6 Tasten: Umschalt+A und eine gehaltene Taste mit Wiederholung', async () => {
  const { page, warte } = await beispiel.seite();
  await page.keyboard.press('Shift+KeyA');
  await warte(/^Eingabe: TasteRunter A mod=Shift wiederholung=False/);
  await warte(/^Eingabe: TasteHoch A mod=Shift wiederholung=False/);
  await page.keyboard.down('KeyB');
  await page.keyboard.down('KeyB');
  await page.keyboard.up('KeyB');
  await warte(/^Eingabe: TasteRunter B mod=None wiederholung=True/);
});

test('7 Text und IME: Zeichen und eine Komposition', async () => {
  const { page, warte } = await beispiel.seite();
  await page.keyboard.type('Grüße');
  for (const zeichen of 'Grüße') await warte(new RegExp(`^Eingabe: Text ${zeichen}$`));
  const cdp = await page.context().newCDPSession(page);
  await cdp.send('Input.imeSetComposition', { text: 'に', selectionStart: 1, selectionEnd: 1 });
  await cdp.send('Input.imeSetComposition', { text: 'にほ', selectionStart: 2, selectionEnd: 2 });
  await cdp.send('Input.insertText', { text: '日本' });
  await warte(/^Eingabe: KompositionBeginn/);
  await warte(/^Eingabe: KompositionAenderung text=にほ caret=2/);
  await warte(/^Eingabe: KompositionEnde text=日本/);
});

test('8 Zwischenablage: Strg+C schreibt, Strg+V liest das Eingefügte', async () => {
  const { page, kontext, warte } = await beispiel.seite();
  await kontext.grantPermissions(['clipboard-read', 'clipboard-write']);
  await page.keyboard.press('Control+KeyC');
  await warte(/^Kopiert:/);
  await page.waitForFunction(async () => await navigator.clipboard.readText() === 'Kopiert aus Wellavik');
  await page.evaluate(() => navigator.clipboard.writeText('Hallo'));
  await page.keyboard.press('Control+KeyV');
  await warte(/^Eingefügt: Hallo$/);
});

test('9 Fläche: Größe, Skalierung, Fokus und Vollbild', async () => {
  const { page, warte } = await beispiel.seite();
  await page.setViewportSize({ width: 500, height: 400 });
  await warte(/^Fenster: Groesse 500x400/);
  await page.waitForFunction(() => document.querySelector('#flaeche canvas').width === 500);
  assert.deepStrictEqual(await pixel(page, 495, 395), [240, 240, 240, 255]);
  await page.evaluate(() => document.body.appendChild(document.createElement('button')).focus());
  await warte(/^Fenster: Unfokus/);
  await page.mouse.click(10, 10);
  await warte(/^Fenster: Fokus/);
  await page.keyboard.press('F11');
  await warte(/^Fenster: VollbildEin/);
  await page.keyboard.press('F11');
  await warte(/^Fenster: VollbildAus/);

  const doppelt = await beispiel.seite({ deviceScaleFactor: 2 });
  await doppelt.warte(/^Fenster: Groesse 640x480 skalierung=2/);
  await doppelt.page.waitForFunction(() => document.querySelector('#flaeche canvas').width === 1280);
  assert.strictEqual(await doppelt.page.evaluate(() => document.querySelector('#flaeche canvas').height), 960);
});

test('10 Cursor: benannt und als Bild', async () => {
  const { page } = await beispiel.seite();
  const cursor = () => page.evaluate(() => document.querySelector('#flaeche canvas').style.cursor);
  await page.keyboard.press('F2');
  await page.waitForFunction(() => document.querySelector('#flaeche canvas').style.cursor === 'crosshair');
  await page.keyboard.press('F3');
  await page.waitForFunction(() => document.querySelector('#flaeche canvas').style.cursor.includes('data:image/png'));
  assert.match(await cursor(), /^url\("data:image\/png;base64,[^"]+"\) 8 8, pointer$/);
});

test('17 Darstellung: ein dunkles Farbschema wird gemeldet', async () => {
  const { page, warte } = await beispiel.seite();
  await warte(/^Darstellung: dunkel=False/);
  await page.emulateMedia({ colorScheme: 'dark' });
  await warte(/^Darstellung: dunkel=True/);
});

test('18 Schließen: Escape entfernt die Leinwand', async () => {
  const { page, warte } = await beispiel.seite();
  await page.keyboard.press('Escape');
  await warte(/^Fenster: Geschlossen/);
  assert.strictEqual(await page.evaluate(() => document.querySelectorAll('#flaeche canvas').length), 0);
});
