/*
 * Exercises BrowserHost against a recording Testbruecke. It checks that window ids are handed out
 * and reused, that open windows are capped, and that a host holds its place in Hostplaetze only
 * while it has windows. It also checks that calls from a foreign thread are refused and that
 * appearance records read in Takt raise SystemDarstellungGeaendert. Each test drives the host only
 * through the bridge and public members, so the expectations describe observable behaviour.
 */
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Hosts.Browser.Tests;

public class BrowserHostTests
{
    private static readonly FensterOptionen Optionen = new() { Titel = "Test", BegrenzteGroesse = new Size(100, 80) };

    [Fact]
    public void Geschlossene_Flaeche_gibt_Kennung_frei_und_die_letzte_den_Hostplatz()
    {
        var bruecke = new Testbruecke();
        // One slot, so the last Erzeuge can give a new host only once the first host has given the
        // slot back.
        var plaetze = new Hostplaetze(1);
        var host = plaetze.Erzeuge(_ => new BrowserHost(bruecke, "flaeche"));
        var erste = host.ErzeugeBrowserFenster(Optionen);
        var zweite = host.ErzeugeBrowserFenster(Optionen);
        // Ids are assigned in order: the first window gets 0 and the second gets 1.
        Assert.Equal(1, zweite.Kennung);

        // Closing window 0 frees its id, so the next window gets 0 again rather than 2, and the
        // host keeps its slot while window 1 is still open.
        erste.Dispose();
        Assert.Null(host.Fenster(0));
        Assert.Equal(0, host.ErzeugeBrowserFenster(Optionen).Kennung);
        Assert.Same(host, plaetze.Host(0));

        // This is the window just created with id 0; once it and window 1 are gone the host has no
        // windows left and the slot must be empty.
        host.Fenster(0)!.Dispose();
        zweite.Dispose();
        Assert.Null(plaetze.Host(0));
        Assert.NotSame(host, plaetze.Erzeuge(_ => new BrowserHost(bruecke, "flaeche")));
    }

    [Fact]
    public void MaxOffen_und_64_Kennungen_werfen()
    {
        // MaxOffen limits windows open at once, so the third call must throw while two are open.
        var host = new BrowserHost(new Testbruecke(), "flaeche") { MaxOffen = 2 };
        host.ErzeugeBrowserFenster(Optionen);
        host.ErzeugeBrowserFenster(Optionen);
        Assert.Throws<InvalidOperationException>(() => host.ErzeugeBrowserFenster(Optionen));
        host.MaxOffen = 100;
        // Starts at 2 because two windows are already open; none is closed, so after MaxFenster
        // ids the next call throws although a MaxOffen of 100 would still allow more.
        for (var i = 2; i < BrowserHost.MaxFenster; i++) host.ErzeugeBrowserFenster(Optionen);
        Assert.Throws<InvalidOperationException>(() => host.ErzeugeBrowserFenster(Optionen));
    }

    [Fact]
    public void Werfende_Bruecke_in_Oeffne_verbraucht_keine_Kennung()
    {
        // The hook throws from inside the bridge's Oeffne, so the exception reaches
        // ErzeugeBrowserFenster.
        var bruecke = new Testbruecke { BeimOeffnen = _ => throw new IOException() };
        var host = new BrowserHost(bruecke, "flaeche") { MaxOffen = 1 };
        Assert.Throws<IOException>(() => host.ErzeugeBrowserFenster(Optionen));
        bruecke.BeimOeffnen = null;
        // Id 0 and the single MaxOffen place must both still be free after the failed open.
        Assert.Equal(0, host.ErzeugeBrowserFenster(Optionen).Kennung);
    }

    [Fact]
    public void Veralteter_Rueckruf_gibt_den_Platz_eines_neueren_Hosts_nicht_frei()
    {
        var plaetze = new Hostplaetze(1);
        var alt = plaetze.Erzeuge(_ => new BrowserHost(new Testbruecke(), "flaeche"));
        // Disposing the old host's only window gives slot 0 back, which the next Erzeuge hands to
        // a new host.
        alt.ErzeugeBrowserFenster(Optionen).Dispose();
        var neu = plaetze.Erzeuge(_ => new BrowserHost(new Testbruecke(), "flaeche"));
        // The old host closes its last window again; its release must not clear slot 0, which now
        // belongs to the new host.
        alt.ErzeugeBrowserFenster(Optionen).Dispose();
        Assert.Same(neu, plaetze.Host(0));
    }

    [Fact]
    public void Fremder_Faden_wirft_an_Host_und_Flaeche()
    {
        var host = new BrowserHost(new Testbruecke(), "flaeche");
        var fenster = host.ErzeugeBrowserFenster(Optionen);
        Exception?[] fehler = [];
        // Each action runs on the new thread and Record.Exception keeps whatever it throws, or
        // null if nothing is thrown; Join makes the array visible before the asserts.
        var faden = new Thread(() => fehler = new Action[] { () => host.ErzeugeBrowserFenster(Optionen), () => fenster.Takt(0), fenster.Dispose }
            .Select(a => Record.Exception(a)).ToArray());
        faden.Start();
        faden.Join();
        Assert.Equal(3, fehler.Length);
        Assert.All(fehler, e => Assert.IsType<InvalidOperationException>(e));
    }

    [Fact]
    public void Unlesbarer_Akzent_behaelt_den_alten_und_gleiche_Meldung_meldet_nichts()
    {
        var bruecke = new Testbruecke();
        var host = new BrowserHost(bruecke, "flaeche");
        var fenster = host.ErzeugeBrowserFenster(Optionen);
        var gemeldet = new List<SystemDarstellung>();
        host.SystemDarstellungGeaendert += gemeldet.Add;
        // The first value, 1 here and 0 below, is the dark flag; each record names its accent
        // through a text index.
        bruecke.Satz(BrowserArt.Darstellung, 1, 0, 0, 0, bruecke.Text("rgb(1, 2, 3)"), 0);
        // AccentColor is not rgb text, so the accent stays 1, 2, 3 while the changed dark flag is
        // still reported.
        bruecke.Satz(BrowserArt.Darstellung, 0, 0, 0, 0, bruecke.Text("AccentColor"), 0);
        // This record is identical to the previous one, so no third notification is expected.
        bruecke.Satz(BrowserArt.Darstellung, 0, 0, 0, 0, bruecke.Text("AccentColor"), 0);
        // Records wait in the bridge until Takt fetches and handles them.
        fenster.Takt(0);
        Assert.Equal([true, false], gemeldet.Select(d => d.Dunkel));
        Assert.All(gemeldet, d => Assert.Equal(Color.FromRgb(1, 2, 3), d.Akzent));
    }
}
