using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Browser.Tests;

public class BrowserHostTests
{
    private static readonly FensterOptionen Optionen = new() { Titel = "Test", BegrenzteGroesse = new Size(100, 80) };

    [Fact]
    public void Geschlossene_Flaeche_gibt_Kennung_frei_und_die_letzte_den_Hostplatz()
    {
        var bruecke = new Testbruecke();
        var plaetze = new Hostplaetze(1);
        var host = plaetze.Erzeuge(_ => new BrowserHost(bruecke, "flaeche"));
        var erste = host.ErzeugeBrowserFenster(Optionen);
        var zweite = host.ErzeugeBrowserFenster(Optionen);
        Assert.Equal(1, zweite.Kennung);

        erste.Dispose();
        Assert.Null(host.Fenster(0));
        Assert.Equal(0, host.ErzeugeBrowserFenster(Optionen).Kennung);
        Assert.Same(host, plaetze.Host(0));

        host.Fenster(0)!.Dispose();
        zweite.Dispose();
        Assert.Null(plaetze.Host(0));
        Assert.NotSame(host, plaetze.Erzeuge(_ => new BrowserHost(bruecke, "flaeche")));
    }
}
