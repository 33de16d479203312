/*
 * Checks two static helpers of BrowserDateiplan: Typen, which turns file type filters into text
 * for the page, and Vorschlag, which builds the suggested file name.
 */
using Wellavik.UI.Dienste;

namespace Wellavik.UI.Hosts.Browser.Tests;

public class BrowserDateiplanTests
{
    [Fact]
    public void Typen_setzt_Stern_fuer_alle_laesst_falsche_Medientypen_weg_und_ersetzt_Trenner_im_Namen()
    {
        // "*.*" makes a filter a bare star; in the name, tab, CR and LF each become a space;
        // malformed media types are dropped; each line holds the name, the media types and the
        // extensions.
        Assert.Equal("*\nBi ld  x\timage/png image/*\t.png .jpg", BrowserDateiplan.Typen(
        [
            new Dateityp("Alle", ["*.txt", "*.*"], ["text/plain"]),
            new Dateityp("Bi\tld\r\nx", ["*.png", "*.jpg"], ["image/png", "kaputt", "a b/c", "image/*"]),
        ]));
    }

    [Fact]
    public void Vorschlag_haengt_die_Standardendung_nur_ohne_eigene_an()
    {
        // The default extension is added only when the name has none, and "unbenannt" is used when
        // there is no suggestion.
        Assert.Equal(["a.txt", "a.md", "unbenannt.txt", "a"], new DateiSpeichernOptionen[]
        {
            new() { Vorschlag = "a", Standardendung = "txt" }, new() { Vorschlag = "a.md", Standardendung = "txt" },
            new() { Standardendung = "txt" }, new() { Vorschlag = "a" },
        }.Select(BrowserDateiplan.Vorschlag));
    }
}
