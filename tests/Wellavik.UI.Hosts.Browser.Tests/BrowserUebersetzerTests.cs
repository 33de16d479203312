/*
 * Tests the conversion helpers of BrowserUebersetzer. They read CSS colours, turn raw event
 * records of doubles into EingabeEreignis values and map record kinds. They also cap canvas size,
 * build CSS cursors and choose the on-screen keyboard settings for a text input state. No bridge
 * or host is involved; each helper is called directly with hand-built input.
 */
using System.Text;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Browser.Tests;

public class BrowserUebersetzerTests
{
    /// <summary>
    /// Fails the calling test unless the record translates, so every case passed through here must
    /// be an accepted record.
    /// </summary>
    private static EingabeEreignis E(params double[] satz)
    {
        Assert.True(BrowserUebersetzer.Uebersetze(satz, out var e));
        return e;
    }

    [Fact]
    public void LeseFarbe_liest_rgb_und_rgba_und_lehnt_Unlesbares_ab()
    {
        Assert.True(BrowserUebersetzer.LeseFarbe("rgb(0, 120, 212)", out var farbe));
        Assert.Equal(Color.FromRgb(0, 120, 212), farbe);
        // The alpha part is accepted but dropped; only the three colour channels are compared.
        Assert.True(BrowserUebersetzer.LeseFarbe("rgba(51, 102, 153, 0.5)", out farbe));
        Assert.Equal(Color.FromRgb(51, 102, 153), farbe);
        // Null, empty text, named colours, channels above 255, too few channels, NaN and other
        // colour functions must all be rejected.
        foreach (var falsch in new[] { null, "", "AccentColor", "rgb(300, 0, 0)", "rgb(1, 2)", "rgb(NaN, 0, 0)", "hsl(0, 0%, 0%)" })
            Assert.False(BrowserUebersetzer.LeseFarbe(falsch, out _));
    }

    [Theory]
    [InlineData(2, 1, 0, EingabeArt.ZeigerRunter, ZeigerTasten.Links)]
    [InlineData(2, 0, 0, EingabeArt.ZeigerHoch, ZeigerTasten.Links)]
    [InlineData(2, 1, -1, EingabeArt.ZeigerBewegt, ZeigerTasten.Keine)]
    [InlineData(4, 1, 0, EingabeArt.ZeigerAbbruch, ZeigerTasten.Keine)]
    [InlineData(3, 0, 2, EingabeArt.ZeigerHoch, ZeigerTasten.Rechts)]
    public void Bewegung_mit_Aktionstaste_wird_Druecken_oder_Loesen_und_nur_diese_behalten_sie(
        double art, double maske, double aktion, EingabeArt erwartet, ZeigerTasten taste)
    {
        // Only kind, mask and action vary. Kind 2 with mask 1 and action 0 becomes a left press,
        // and mask 0 a left release. Action -1 is a plain move with no button, kind 4 a cancel,
        // and kind 3 with action 2 a right release.
        var e = E(art, 0, 1, 0, 5, 6, maske, aktion, 0, 0.5);
        Assert.Equal((erwartet, taste), (e.Art, e.Aktionstaste));
    }

    [Theory]
    [InlineData(0, 250, 250, -2.5, 2.5)]
    [InlineData(1, 3, -6, -1, -2)]
    [InlineData(2, 1, 1, -10, 10)]
    public void Rad_zaehlt_Pixel_Zeilen_und_Seiten_in_Rasten_senkrecht_umgekehrt(double einheit, double dx, double dy, double x, double y)
    {
        // Unit 0 gives 100 per notch (250 → 2.5), unit 1 gives 3 per notch (-6 → -2), and unit 2
        // gives 10 per unit; the first of the two values comes out negated in every case.
        var e = E(6, 0, 0, einheit, 0, 0, dx, dy, 0, 0);
        Assert.Equal(x, e.RadX, 9);
        Assert.Equal(y, e.RadY, 9);
    }

    [Fact]
    public void Wiederholbit_der_Umschalttasten_macht_die_Taste_zur_Wiederholung()
    {
        // 0x11 in the modifier slot must give Shift and a repeated key press, while 0x01 on a key
        // release gives no repeat.
        var e = E(7, 0, 32, 0, 0, 0, 0, 0, 0x11, 0);
        Assert.Equal((EingabeArt.TasteRunter, Key.A, true, ModifierKeys.Shift), (e.Art, e.Schluessel, e.Wiederholung, e.Umschalttasten));
        e = E(8, 0, 32, 0, 0, 0, 0, 0, 0x01, 0);
        Assert.Equal((EingabeArt.TasteHoch, false), (e.Art, e.Wiederholung));
    }

    [Fact]
    public void Arten_ausserhalb_1_bis_30_und_NaN_sind_unbekannt()
    {
        Assert.Equal(BrowserArt.ZeigerRunter, BrowserUebersetzer.ArtVon(1));
        Assert.Equal(BrowserArt.Vollbild, BrowserUebersetzer.ArtVon(30));
        // Kinds are whole numbers from 1 to 30; anything else, including NaN and infinity, maps to
        // Unbekannt.
        foreach (var art in new[] { 0, 31, -1, double.NaN, double.PositiveInfinity })
            Assert.Equal(BrowserArt.Unbekannt, BrowserUebersetzer.ArtVon(art));
    }

    [Fact]
    public void BegrenzeFlaeche_kappt_Seiten_bei_16384_Geraetepixeln_und_die_Flaeche_unter_der_Grenze()
    {
        // At scale 2 a side of 20000 is cut to 8192, which is 16384 device pixels; small sizes
        // pass unchanged.
        Assert.Equal(new Size(8192, 100), BrowserUebersetzer.BegrenzeFlaeche(new Size(20000, 100), 2));
        Assert.Equal(new Size(300, 200), BrowserUebersetzer.BegrenzeFlaeche(new Size(300, 200), 2));
        // For 8192 by 4096 at scale 2, the area in device pixels (width times height times 4) must
        // end between 99% and 100% of MaxFlaechePixel while the 2:1 ratio is kept.
        var g = BrowserUebersetzer.BegrenzeFlaeche(new Size(8192, 4096), 2);
        Assert.InRange(g.Width * g.Height * 4, 0.99 * BrowserUebersetzer.MaxFlaechePixel, BrowserUebersetzer.MaxFlaechePixel);
        Assert.Equal(2, g.Width / g.Height, 9);
    }

    [Fact]
    public void Bildcursor_ueber_128_Pixeln_faellt_auf_seinen_Namen_ein_kleiner_wird_PNG_mit_Hotspot()
    {
        // A side above 128 in either direction gives up the image and falls back to the cursor's
        // name.
        foreach (var (w, h) in new[] { (129, 1), (1, 129) })
            Assert.Equal("pointer", BrowserUebersetzer.CssCursor(new Cursor(new Cursorbild(w, h, new uint[w * h]), 0, 0, CursorArt.Zeigen)));
        // At 128 by 2 the result is url("data:…") with hotspot 5 1 and pointer as fallback;
        // splitting on quotes isolates the data URL.
        var teile = BrowserUebersetzer.CssCursor(new Cursor(new Cursorbild(128, 2, new uint[256]), 5, 1, CursorArt.Zeigen)).Split('"');
        Assert.Equal(("url(", ") 5 1, pointer"), (teile[0], teile[2]));
        var png = Convert.FromBase64String(teile[1]["data:image/png;base64,".Length..]);
        // Bytes 1 to 3 of a PNG signature read PNG, and a PNG ends with the IEND chunk type
        // followed by its 4-byte CRC.
        Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
        Assert.Equal("IEND", Encoding.ASCII.GetString(png, png.Length - 8, 4));
    }

    [Fact]
    public void Tastatur_Modus_Eingabemodus_und_Eingabetaste_folgen_dem_Zustand()
    {
        var z = new TexteingabeZustand(true, default);
        // Modus gives 0 when inactive or with a hidden keyboard, 1 for plain active input, and 2
        // for a password or when IME is not allowed.
        Assert.Equal([0, 0, 1, 2, 2], new[] { z with { Aktiv = false }, z with { Tastatur = Tastaturart.Versteckt }, z,
            z with { Kennwort = true }, z with { ImeErlaubt = false } }.Select(x => BrowserUebersetzer.Modus(x)));
        Assert.Equal(("numeric", "text"), (BrowserUebersetzer.Eingabemodus(z with { Tastatur = Tastaturart.Zahlen }), BrowserUebersetzer.Eingabemodus(z)));
        // Multi-line input keeps enter even with a send action; a single line with send gives
        // send, and a search keyboard gives search.
        Assert.Equal(["enter", "send", "search", "enter"], new[] { z with { Mehrzeilig = true, Aktion = Eingabeaktion.Senden },
            z with { Aktion = Eingabeaktion.Senden }, z with { Tastatur = Tastaturart.Suche }, z }.Select(x => BrowserUebersetzer.Eingabetaste(x)));
    }
}
