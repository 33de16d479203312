/*
 * Drives a BrowserFenster through Testbruecke, whose Satz queues records built from a BrowserArt
 * and numbers, with b.Text passing a string. Each call to Takt reads the queued records, raises
 * Eingabe and completes pending tasks. Tests then check the events, task results and bridge calls
 * logged in b.Aufrufe.
 */
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Drucken;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Browser.Tests;

public class BrowserFensterTests
{
    /// <summary>
    /// Opens a window limited to 10 by 10 on a host built over a fresh bridge.
    /// </summary>
    private static BrowserFenster Fenster(out Testbruecke b)
        => new BrowserHost(b = new Testbruecke(), "flaeche").ErzeugeBrowserFenster(new FensterOptionen { BegrenzteGroesse = new Size(10, 10) });

    /// <summary>
    /// Checks that the task has already finished, so a test reads its result without awaiting.
    /// </summary>
    private static T Fertig<T>(Task<T> t)
    {
        Assert.True(t.IsCompletedSuccessfully);
        return t.Result;
    }

    [Fact]
    public void Einfuegetext_steht_bevor_die_Saetze_des_Stapels_laufen()
    {
        var f = Fenster(out var b);
        string? gelesen = null;
        f.Eingabe += _ => gelesen = f.LeseText();
        b.Satz(BrowserArt.TasteRunter, 32);
        // The paste record comes after the key press in the same batch.
        b.Satz(BrowserArt.Einfuegen, b.Text("abc"));
        f.Takt(0);
        Assert.Equal("abc", gelesen);
    }

    [Fact]
    public void Werfender_Empfaenger_haelt_die_uebrigen_nicht_auf_und_wird_einmal_danach_geworfen()
    {
        var f = Fenster(out var b);
        var n = 0;
        // The message is built when the handler throws, so "Fehler 0" shows it was the first
        // event, before the counter ran.
        f.Eingabe += _ => throw new InvalidOperationException("Fehler " + n);
        f.Eingabe += _ => n++;
        b.Satz(BrowserArt.TasteRunter, 32);
        b.Satz(BrowserArt.TasteHoch, 32);
        Assert.Equal("Fehler 0", Assert.Throws<InvalidOperationException>(() => f.Takt(0)).Message);
        // Both events still reached the second handler, and only the first exception surfaced.
        Assert.Equal(2, n);
        f.Takt(1);
    }

    [Fact]
    public void Gemeldete_Satzzahl_wird_auf_den_Puffer_begrenzt()
    {
        var f = Fenster(out var b);
        // The bridge reports far more records than its buffer can hold; Takt must not fail.
        b.Anzahl = int.MaxValue;
        f.Takt(0);
    }

    [Fact]
    public void Einzelanfrage_nimmt_eine_Datei_Abgewiesenes_und_Geschlossenes_gibt_leer()
    {
        var f = Fenster(out var b);
        var eine = f.OeffneAsync(new());
        var abgewiesen = f.OeffneAsync(new() { Mehrfach = true });
        // Request 1 is a single-file request, so of its two files only "a" is returned.
        b.Satz(BrowserArt.Datei, 1, 0, 0, 0, 1, b.Text("a"));
        b.Satz(BrowserArt.Datei, 1, 1, 0, 0, 1, b.Text("b"));
        b.Satz(BrowserArt.DateienEnde, 1);
        b.Satz(BrowserArt.Datei, 2, 0, 0, 0, 1, b.Text("c"));
        // The -1 in the end record for request 2 rejects the multiple-file request, which yields
        // an empty list.
        b.Satz(BrowserArt.DateienEnde, 2, -1);
        f.Takt(0);
        var offen = f.OeffneAsync(new());
        // Disposing the window completes a still-open request with an empty list.
        f.Dispose();
        Assert.Equal("a", Assert.Single(Fertig(eine)).Name);
        Assert.Empty(Fertig(abgewiesen));
        Assert.Empty(Fertig(offen));
    }

    [Fact]
    public void Ablage_bringt_vorausgeschickte_Dateien_einmal_Text_und_Adressen()
    {
        var f = Fenster(out var b);
        var daten = new List<DataObject>();
        f.Eingabe += e => daten.Add(e.Daten!);
        const int n = BrowserFenster.AblageBasis;
        // Files for a drop are sent ahead under the number AblageBasis.
        b.Satz(BrowserArt.Datei, n, 0, 0, 0, 1, b.Text("d.txt"));
        // The uri-list text skips the "#" comment line, leaving a single address.
        b.Satz(BrowserArt.AblageAbgelegt, n, 0, 0, 0, b.Text("hallo"), b.Text("# x\nhttps://wellavik.example/a\n"), 0, 2);
        b.Satz(BrowserArt.AblageAbgelegt, n, 0, 0, 0, -1, -1);
        f.Takt(0);
        Assert.Equal("d.txt", Assert.Single(daten[0].Dateien!).Name);
        Assert.Equal("hallo", daten[0].Text);
        Assert.Equal("https://wellavik.example/a", Assert.Single(daten[0].Adressen!).ToString());
        // The files that were sent ahead go to the first drop only.
        Assert.Null(daten[1].Dateien);
    }

    [Fact]
    public void Druck_beendet_frueheren_Auftrag_mit_false_Abbruch_und_Gedruckt_beenden_ihn()
    {
        var f = Fenster(out var b);
        IDruckdienst d = f;
        var erster = d.DruckeAsync(new(0, "a", Seiteneinrichtung.A4));
        var zweiter = d.DruckeAsync(new(0, "b", Seiteneinrichtung.A4));
        // Starting a second print finishes the first one with false.
        Assert.False(Fertig(erster));
        b.Satz(BrowserArt.Gedruckt, 2, 1);
        f.Takt(0);
        Assert.True(Fertig(zweiter));
        using var abbruch = new CancellationTokenSource();
        var dritter = d.DruckeAsync(new(0, "c", Seiteneinrichtung.A4), abbruch.Token);
        abbruch.Cancel();
        Assert.True(dritter.IsCanceled);
    }

    [Fact]
    public void Pipette_ueberhoert_Antwort_frueherer_Anfrage_und_gibt_beim_Schliessen_null()
    {
        var f = Fenster(out var b);
        IPipette p = f;
        var erste = p.WaehleAsync();
        // An answer with id 1 completes the first request with 0x112233.
        b.Satz(BrowserArt.Farbe, 1, 1, 0, 0, 0x112233);
        f.Takt(0);
        var zweite = p.WaehleAsync();
        // Request 2 is now pending, so a repeated answer for id 1 is ignored.
        b.Satz(BrowserArt.Farbe, 1, 1, 0, 0, 0x445566);
        f.Takt(1);
        Assert.False(zweite.IsCompleted);
        b.Satz(BrowserArt.Farbe, 2, 1, 0, 0, 0x336699);
        f.Takt(2);
        Assert.Equal([Color.FromRgb(0x11, 0x22, 0x33), Color.FromRgb(0x33, 0x66, 0x99)], [Fertig(erste), Fertig(zweite)]);
        var offen = p.WaehleAsync();
        f.Dispose();
        Assert.Null(Fertig(offen));
    }

    [Fact]
    public void SetzeZustand_fragt_nur_bei_echtem_Wechsel()
    {
        // Setting Normal while the window is already Normal sends nothing, and only changes into
        // or out of fullscreen log a vollbild call.
        var f = Fenster(out var b);
        f.SetzeZustand(WindowState.Normal);
        f.SetzeZustand(WindowState.Maximized);
        f.SetzeZustand(WindowState.Fullscreen);
        b.Satz(BrowserArt.Vollbild, 1);
        f.Takt(0);
        f.SetzeZustand(WindowState.Fullscreen);
        // Once the bridge has reported fullscreen, asking for it again sends nothing, and neither
        // does an undefined state.
        f.SetzeZustand((WindowState)9);
        f.SetzeZustand(WindowState.Normal);
        Assert.Equal(["vollbild True", "vollbild False"], b.Aufrufe.Where(a => a.StartsWith("vollbild")));
    }
}
