/*
 * Walks one file-open request through a BrowserHost window. OeffneAsync starts the request, and
 * Datei and DateienEnde records fed through Testbruecke describe the chosen files. Takt then
 * completes the task, and the returned files read and write through the bridge, each stream ending
 * with BeendeDatei.
 */
using System.Text;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Browser.Tests;

public class BrowserdateiTests
{
    [Fact]
    public async Task Gemeldete_Dateien_lesen_und_schreiben_ueber_ihre_Flaeche()
    {
        var bruecke = new Testbruecke();
        var fenster = new BrowserHost(bruecke, "flaeche").ErzeugeBrowserFenster(new FensterOptionen { BegrenzteGroesse = new Size(10, 10) });

        var oeffnen = fenster.OeffneAsync(new DateiOeffnenOptionen { Mehrfach = true });
        // The bytes are in place before Takt, so reading can fetch them by request 1 and index 0;
        // 11 is their length.
        bruecke.Dateien[(1, 0)] = Encoding.UTF8.GetBytes("Hallo Datei");
        bruecke.Satz(BrowserArt.Datei, 1, 0, 0, 0, 11, bruecke.Text("a.txt"));
        // This record's third value is 1 where the first record's is 0, and only this file accepts
        // OeffneSchreiben.
        bruecke.Satz(BrowserArt.Datei, 1, 1, 1, 0, 0, bruecke.Text("notiz.txt"));
        // The count 2 closes request 1 after both files.
        bruecke.Satz(BrowserArt.DateienEnde, 1, 2);
        fenster.Takt(0);
        var dateien = await oeffnen;
        Assert.Equal(("a.txt", (long?)11), (dateien[0].Name, dateien[0].Groesse));

        using (var leser = new StreamReader(dateien[0].OeffneLesen())) Assert.Equal("Hallo Datei", leser.ReadToEnd());
        // Disposing the reader ends the read of file 0 with schreiben False.
        Assert.Contains("beende 1 0 False", bruecke.Aufrufe);
        Assert.Throws<NotSupportedException>(() => dateien[0].OeffneSchreiben());

        using (var schreiber = dateien[1].OeffneSchreiben()) schreiber.Write("Notiz"u8);
        Assert.Equal("Notiz", Encoding.UTF8.GetString(bruecke.Geschrieben[(1, 1)].ToArray()));
        // Written bytes land under request 1, index 1, and disposing the stream ends it with
        // schreiben True.
        Assert.Contains("beende 1 1 True", bruecke.Aufrufe);
    }
}
