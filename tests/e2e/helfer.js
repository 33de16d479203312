// Startet das Beispiel mit dem Startbefehl des README auf einem freien Port, öffnet es in
// Debians Chromium (headless) und sammelt die Zeilen, die es in die Konsole schreibt.
const { spawn } = require('node:child_process');
const net = require('node:net');
const path = require('node:path');
const { chromium } = require('playwright-core');

const wurzel = path.join(__dirname, '..', '..');

async function freierPort() {
  const server = net.createServer();
  await new Promise(fertig => server.listen(0, '127.0.0.1', fertig));
  const { port } = server.address();
  await new Promise(fertig => server.close(fertig));
  return port;
}

// Der Server des Beispiels und ein Browser; beide enden mit ende().
async function starte() {
  const adresse = `http://127.0.0.1:${await freierPort()}`;
  const server = spawn('dotnet', ['run', '--project', 'beispiel', '--no-build', '--no-launch-profile'],
    { cwd: wurzel, env: { ...process.env, ASPNETCORE_URLS: adresse }, detached: true, stdio: ['ignore', 'pipe', 'inherit'] });
  await new Promise((fertig, fehler) => {
    let ausgabe = '';
    server.stdout.on('data', d => { ausgabe += d; if (ausgabe.includes('App url')) fertig(); });
    server.on('exit', code => fehler(new Error(`Das Beispiel endete mit ${code}: ${ausgabe}`)));
  });
  const browser = await chromium.launch({
    executablePath: '/usr/bin/chromium',
    args: ['--no-sandbox', '--disable-gpu', '--disable-background-networking', '--disable-component-update', '--no-first-run']
  });
  return {
    browser,
    // Eine neue Seite mit dem gestarteten Beispiel; warte(muster) wartet auf die nächste passende Zeile.
    async seite(optionen = {}, vorher = null) {
      const kontext = await browser.newContext({ viewport: { width: 640, height: 480 }, ...optionen });
      if (vorher) await kontext.addInitScript(vorher);
      const page = await kontext.newPage();
      const zeilen = [];
      let gelesen = 0;
      page.on('console', meldung => zeilen.push(meldung.text()));
      page.on('pageerror', fehler => zeilen.push('Seitenfehler: ' + fehler.message));
      const warte = async (muster, zeit = 15000) => {
        for (const ende = Date.now() + zeit; Date.now() < ende; await page.waitForTimeout(20)) {
          const stelle = zeilen.findIndex((zeile, i) => i >= gelesen && muster.test(zeile));
          if (stelle >= 0) { gelesen = stelle + 1; return zeilen[stelle]; }
        }
        throw new Error(`Keine Zeile ${muster} in:\n${zeilen.join('\n')}`);
      };
      await page.goto(adresse + '/');
      await warte(/^Host gestartet/);
      return { page, zeilen, warte, kontext };
    },
    async ende() {
      await browser.close();
      try { process.kill(-server.pid, 'SIGTERM'); } catch { }
    }
  };
}

module.exports = { starte };
