// Barriere, Dateien, Ziehen und Ablegen, Druck und Pipette, im Beispiel in headless Chromium.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const { starte } = require('./helfer.js');

let beispiel;
before(async () => { beispiel = await starte(); });
after(async () => { await beispiel?.ende(); });

test('11 Barriere: der Spiegel hält Knopf, Kästchen und Textfeld und meldet zurück', async () => {
  const { page, warte } = await beispiel.seite();
  await page.getByLabel('Barrierefreie Bedienung').focus();
  const knopf = page.getByRole('button', { name: 'Speichern' });
  const kaestchen = page.getByRole('checkbox', { name: 'Automatisch sichern' });
  await knopf.waitFor({ state: 'attached' });
  await knopf.dispatchEvent('click');
  await warte(/^Barriere: Speichern Aufrufen$/);
  await page.waitForFunction(() => [...document.querySelectorAll('[aria-live]')].some(e => e.textContent === 'Gespeichert'));
  assert.strictEqual(await kaestchen.getAttribute('aria-checked'), 'false');
  await kaestchen.dispatchEvent('click');
  await warte(/^Barriere: Automatisch sichern Umschalten$/);
  await page.waitForFunction(() => document.querySelector('[role=checkbox]').getAttribute('aria-checked') === 'true');
  await page.getByRole('textbox', { name: 'Name' }).focus();
  await warte(/^Barriere: Name Fokussiere$/);
});

test('12 Dateien öffnen: zwei gewählte Dateien, dann ein abgebrochener Dialog', async () => {
  const { page, warte } = await beispiel.seite();
  let waehler = page.waitForEvent('filechooser');
  await page.keyboard.press('Control+KeyO');
  await (await waehler).setFiles([
    { name: 'a.txt', mimeType: 'text/plain', buffer: Buffer.from('Alpha') },
    { name: 'b.txt', mimeType: 'text/plain', buffer: Buffer.from('Beta') }]);
  await warte(/^Dateien: 2$/);
  await warte(/^Datei: a\.txt 5 Alpha$/);
  await warte(/^Datei: b\.txt 4 Beta$/);
  waehler = page.waitForEvent('filechooser');
  await page.keyboard.press('Control+KeyO');
  await (await waehler).element().dispatchEvent('cancel');
  await warte(/^Dateien: 0$/);
});

test('13 Speichern: Strg+S lädt notiz.txt mit dem geschriebenen Text herunter', async () => {
  const { page, warte } = await beispiel.seite();
  const laden = page.waitForEvent('download');
  await page.keyboard.press('Control+KeyS');
  const download = await laden;
  assert.strictEqual(download.suggestedFilename(), 'notiz.txt');
  assert.strictEqual(fs.readFileSync(await download.path(), 'utf8'), 'Notiz aus Wellavik');
  await warte(/^Gespeichert: notiz\.txt$/);
});

test('14 Ziehen und Ablegen: darüber, verlassen, abgelegt', async () => {
  const { page, warte } = await beispiel.seite();
  await page.evaluate(() => {
    const quelle = document.body.appendChild(document.createElement('div'));
    quelle.draggable = true;
    quelle.style.cssText = 'position:fixed;left:0;top:0;width:40px;height:40px;z-index:9';
    quelle.addEventListener('dragstart', e => { e.dataTransfer.setData('text/plain', 'Gezogen'); e.dataTransfer.effectAllowed = 'copyMove'; });
    document.addEventListener('dragover', e => { window.wirkung = e.dataTransfer.dropEffect; });
  });
  await page.mouse.move(20, 20);
  await page.mouse.down();
  await page.mouse.move(200, 200, { steps: 5 });
  await warte(/^Eingabe: AblageDarueber x=\d+ y=\d+ dateien=False text=True adressen=False erlaubt=Copy, Move$/);
  await page.mouse.move(220, 220, { steps: 5 });
  await page.waitForFunction(() => window.wirkung === 'copy');
  await page.mouse.move(20, 20, { steps: 5 });
  await warte(/^Eingabe: AblageVerlassen/);
  await page.mouse.up();
  await page.evaluate(() => {
    const daten = new DataTransfer();
    daten.items.add(new File(['Inhalt der Datei'], 'abgelegt.txt', { type: 'text/plain' }));
    daten.setData('text/plain', 'Abgelegter Text');
    daten.setData('text/uri-list', '# Kommentar\r\nhttps://example.org/seite');
    document.querySelector('#flaeche canvas').dispatchEvent(new DragEvent('drop', { dataTransfer: daten, clientX: 50, clientY: 60, bubbles: true, cancelable: true }));
  });
  await warte(/^Eingabe: AblageAbgelegt x=50 y=60 dateien=True text=True adressen=True/);
  await warte(/^Abgelegt: Datei abgelegt\.txt Inhalt der Datei$/);
  await warte(/^Abgelegt: Text Abgelegter Text$/);
  await warte(/^Abgelegt: Adresse https:\/\/example\.org\/seite$/);
});

test('15 Drucken: zwei A4-Seiten zu 200 dpi im Druckrahmen, dann gedruckt', async () => {
  const { page, warte } = await beispiel.seite();
  await page.keyboard.press('Control+KeyP');
  const seiten = await page.waitForFunction(() => {
    const bilder = document.querySelector('.wellavik-druck')?.contentDocument?.images ?? [];
    return bilder.length === 2 && [...bilder].every(b => b.complete && b.naturalWidth) && [...bilder].map(b => [b.naturalWidth, b.naturalHeight]);
  }, null, { timeout: 60000 });
  assert.deepStrictEqual(await seiten.jsonValue(), [[1654, 2339], [1654, 2339]]);
  await warte(/^Gedruckt: True$/, 60000);
});

for (const [name, oeffnen, zeile] of [
  ['gewählt', "Promise.resolve({ sRGBHex: '#336699' })", /^Farbe: #336699$/],
  ['abgebrochen', "Promise.reject(new DOMException('Abbruch', 'AbortError'))", /^Farbe: keine$/]]) {
  test(`16 Pipette: ${name}`, async () => {
    const { page, warte } = await beispiel.seite({}, `window.EyeDropper = class { open() { return ${oeffnen}; } };`);
    await page.keyboard.press('Control+KeyE');
    await warte(zeile);
  });
}
