/*
 * Converts raw numeric records from the browser page into input events, and turns host state back
 * into the strings the page uses: CSS cursors, keyboard hints, drop effects and colours.
 * Uebersetze reads one record slot by slot and picks the event kind with ArtVon. It passes
 * positions, modifiers and time through small helpers that clamp most numbers, so NaN, infinity or
 * out-of-range input becomes a bounded value instead of an exception. Size helpers bound a drawing
 * surface by side length and by device-pixel area. The only state is a cache of cursor image CSS.
 */
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Browser;

internal static class BrowserUebersetzer
{
    public const uint MausId = 1;
    public const double MaxLage = 1e6;
    public const double PixelJeRaste = 100;
    public const double ZeilenJeRaste = 3;
    public const double RastenJeSeite = 10;
    public const double MaxSeitePixel = 16384;
    public const double MaxFlaechePixel = 33177600;
    public const int MaxCursorBild = 128;

    /// <summary>
    /// Slot meaning depends on the kind: 2 holds the pointer id or key, 3 the pointer type or wheel
    /// mode, 4 and 5 the position, 6 and 7 the buttons, wheel deltas or drop types, 8 the modifier
    /// bits, and 9 the pressure or allowed drop effects. Records shorter than ten slots, or of an
    /// unknown kind, give false with a default event.
    /// </summary>
    public static bool Uebersetze(ReadOnlySpan<double> satz, out EingabeEreignis e)
    {
        e = default;
        if (satz.Length < 10) { return false; }
        var zeit = Zeitpunkt(satz[1]);
        var mod = Umschalttasten(satz[8]);
        switch (ArtVon(satz[0]))
        {
            case BrowserArt.ZeigerRunter:
                e = Zeiger(EingabeArt.ZeigerRunter, satz, mod, zeit);
                return true;
            case BrowserArt.ZeigerBewegt:
                e = Zeiger(EingabeArt.ZeigerBewegt, satz, mod, zeit);
                return true;
            case BrowserArt.ZeigerHoch:
                e = Zeiger(EingabeArt.ZeigerHoch, satz, mod, zeit);
                return true;
            case BrowserArt.ZeigerAbbruch:
                e = Zeiger(EingabeArt.ZeigerAbbruch, satz, mod, zeit);
                return true;
            case BrowserArt.ZeigerVerlassen:
                e = Zeiger(EingabeArt.ZeigerVerlassen, satz, mod, zeit);
                return true;
            case BrowserArt.Rad:
                var rastenart = Ganz(satz[3], -1, 100);
                // The divisors equal PixelJeRaste, ZeilenJeRaste and RastenJeSeite in value, so
                // each delta becomes notches. In mode 0, deltaY 100 gives -(100)/-100 = 1 notch
                // vertically, while deltaX 100 gives 100/-100 = -1, which flips only the
                // horizontal sign. Mode 1 with deltaY 3 gives 1, and mode 2 with deltaY 1 gives
                // 10.
                var anteil = rastenart == 1 ? -3 : rastenart == 2 ? -0.1 : -100;
                e = EingabeEreignis.Rad(MausId, new Point(Lage(satz[4]), Lage(satz[5])),
                    Endlich(satz[6]) / anteil, -Endlich(satz[7]) / anteil, mod, zeit);
                return true;
            case BrowserArt.TasteRunter:
            case BrowserArt.TasteHoch:
                // Bit 0x10 of the modifier slot goes into the key event as its own flag, apart
                // from the four modifier bits that Umschalttasten reads.
                e = EingabeEreignis.Taste(ArtVon(satz[0]) == BrowserArt.TasteRunter, BrowserTasten.Taste(satz[2]),
                    mod, (Ganz(satz[8], 0, 255) & 0x10) != 0, zeit);
                return true;
            case BrowserArt.AblageDarueber:
            case BrowserArt.AblageVerlassen:
                var darueber = ArtVon(satz[0]) == BrowserArt.AblageDarueber;
                // Only a drag-over carries a preview of the offered data types; a drag-leave
                // passes null.
                e = EingabeEreignis.Ablage(darueber ? EingabeArt.AblageDarueber : EingabeArt.AblageVerlassen,
                    AblageLage(satz), darueber ? Vorschau(satz[6]) : null,
                    AblageErlaubt(satz[9]), mod, zeit);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Truncates before range checking, so 3.7 maps to kind 3. NaN, infinity and anything outside 1
    /// to 30 map to Unbekannt.
    /// </summary>
    public static BrowserArt ArtVon(double wert) =>
        double.IsFinite(wert) && Math.Truncate(wert) is >= 1 and <= 30
            ? (BrowserArt)(int)Math.Truncate(wert) : BrowserArt.Unbekannt;

    /// <summary>
    /// Gives 0 when text input is inactive or the keyboard is hidden, 1 for a non-password field
    /// that allows IME, and 2 otherwise, which covers password fields and IME-disallowed fields.
    /// </summary>
    public static int Modus(in TexteingabeZustand z) =>
        !z.Aktiv || z.Tastatur == Tastaturart.Versteckt ? 0 :
        !z.Kennwort && z.ImeErlaubt ? 1 : 2;

    /// <summary>
    /// Maps the keyboard type to values of the HTML inputmode attribute, with "text" as the
    /// fallback.
    /// </summary>
    public static string Eingabemodus(in TexteingabeZustand z) => z.Tastatur switch
    {
        Tastaturart.Zahlen => "numeric", Tastaturart.Telefon => "tel",
        Tastaturart.Mail => "email", Tastaturart.Adresse => "url",
        Tastaturart.Suche => "search", _ => "text"
    };

    /// <summary>
    /// Multiline fields always get "enter", whatever the action. A field with no listed action
    /// falls back to "search" only for search keyboards.
    /// </summary>
    public static string Eingabetaste(in TexteingabeZustand z) => z.Mehrzeilig ? "enter" : z.Aktion switch
    {
        Eingabeaktion.Erledigt => "done",
        Eingabeaktion.Weiter => "next",
        Eingabeaktion.Los => "go",
        Eingabeaktion.Suchen => "search",
        Eingabeaktion.Senden => "send",
        _ => z.Tastatur == Tastaturart.Suche ? "search" : "enter"
    };

    public static ModifierKeys Umschalttasten(double wert)
    {
        // Clamping to 0..255 turns negative or NaN input into no modifiers.
        var bits = Ganz(wert, 0, 255);
        var result = ModifierKeys.None;
        if ((bits & 0x1) != 0) { result |= ModifierKeys.Shift; }
        if ((bits & 0x2) != 0) { result |= ModifierKeys.Control; }
        if ((bits & 0x4) != 0) { result |= ModifierKeys.Alt; }
        if ((bits & 0x8) != 0) { result |= ModifierKeys.Meta; }
        return result;
    }

    /// <summary>
    /// Non-finite or non-positive ratios give 1; others are kept within 0.25 to 8.
    /// </summary>
    public static double Skalierung(double dpr) =>
        double.IsFinite(dpr) && dpr > 0 ? Math.Clamp(dpr, 0.25, 8) : 1;

    public static Size Groesse(double breite, double hoehe) => new(Seite(breite), Seite(hoehe));

    public static Size BegrenzeFlaeche(Size groesse, double skalierung) =>
        BegrenzeFlaeche(groesse, skalierung, MaxFlaechePixel);

    public static Size BegrenzeFlaeche(Size groesse, double skalierung, double maxFlaechePixel)
    {
        // A caller-supplied limit can only lower the area cap, never raise it above
        // MaxFlaechePixel.
        maxFlaechePixel = Math.Clamp(maxFlaechePixel, 1, MaxFlaechePixel);
        // Side limits are in device pixels, so they are divided by the scale to get logical units.
        var breite = Math.Min(groesse.Width, MaxSeitePixel / skalierung);
        var hoehe = Math.Min(groesse.Height, MaxSeitePixel / skalierung);
        var flaeche = breite * hoehe * skalierung * skalierung;
        if (flaeche > maxFlaechePixel)
        {
            // Scales both sides by the same factor to keep the aspect ratio; the 0.999 keeps the
            // result just under the limit. For example, 10000×10000 at scale 1 has an area of 1e8,
            // giving a factor of sqrt(0.331776)×0.999 = 0.575424, so each side becomes 5754.24.
            var faktor = Math.Sqrt(maxFlaechePixel / flaeche) * 0.999;
            breite *= faktor;
            hoehe *= faktor;
        }
        return new Size(Math.Max(1, breite), Math.Max(1, hoehe));
    }

    /// <summary>
    /// Reads the accent colour as the page's computed style gives it, "rgb(r, g, b)" or
    /// "rgba(r, g, b, a)"; the alpha is dropped. Anything else gives false.
    /// </summary>
    public static bool LeseFarbe(string? css, out Color farbe)
    {
        farbe = default;
        var text = css?.Trim() ?? "";
        // The start index is the prefix length, so the slice skips "rgba(" or "rgb(" and the
        // closing parenthesis.
        var anfang = text.StartsWith("rgba(", StringComparison.OrdinalIgnoreCase) ? 5
            : text.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase) ? 4 : -1;
        if (anfang < 0 || !text.EndsWith(')')) { return false; }
        var teile = text[anfang..^1].Split(',');
        // rgba needs exactly four parts and rgb three; the fourth part is never parsed.
        if (teile.Length != (anfang == 5 ? 4 : 3)) { return false; }
        Span<byte> kanal = stackalloc byte[3];
        for (var i = 0; i < 3; i++)
        {
            // The negated range test also rejects NaN. The invariant culture keeps the decimal
            // point fixed whatever the thread culture is.
            if (!double.TryParse(teile[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var wert) || !(wert >= 0 && wert <= 255))
            {
                return false;
            }
            // Math.Round rounds to even, so 127.5 becomes 128 and 128.5 also becomes 128.
            kanal[i] = (byte)Math.Round(wert);
        }
        farbe = Color.FromRgb(kanal[0], kanal[1], kanal[2]);
        return true;
    }

    /// <summary>
    /// Non-finite times give 0; others are clamped to 0..1e15 ms and truncated toward zero.
    /// </summary>
    public static long Zeitpunkt(double ms) => double.IsFinite(ms) ? (long)Math.Clamp(ms, 0, 1e15) : 0;

    /// <summary>
    /// Caches the generated CSS per Cursor instance by reference, so each image is PNG-encoded
    /// once; an entry lives only as long as its cursor does.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Cursor, string> BildCss = new();

    public static string CssCursor(Cursor cursor)
    {
        ArgumentNullException.ThrowIfNull(cursor);
        // A missing image, or one wider or taller than MaxCursorBild, falls back to the cursor
        // kind's keyword.
        return cursor.Bild is not { } bild || bild.PixelWidth > MaxCursorBild || bild.PixelHeight > MaxCursorBild
            ? CssCursor(cursor.Art)
            : BildCss.GetValue(cursor, static c =>
            {
                var bild = c.Bild!;
                var fläche = new PixelFlaeche(bild.PixelWidth, bild.PixelHeight);
                bild.Pixels.CopyTo(fläche.Pixel);
                using var png = new System.IO.MemoryStream();
                // GetBuffer can return a buffer longer than the written data, so only png.Length
                // bytes are encoded.
                PngDatei.Schreibe(fläche, png);
                // The keyword after the comma is the CSS fallback for when the image cannot be
                // used; the hotspot follows the URL.
                return $"url(\"data:image/png;base64,{Convert.ToBase64String(png.GetBuffer(), 0, (int)png.Length)}\") {c.HotspotX} {c.HotspotY}, {CssCursor(c.Art)}";
            });
    }

    /// <summary>
    /// Returns CSS cursor keywords; any unlisted kind gives "default".
    /// </summary>
    public static string CssCursor(CursorArt art) => art switch
    {
        CursorArt.Text => "text",
        CursorArt.Zeigen => "pointer",
        CursorArt.Warten => "wait",
        CursorArt.BeschaeftigtWarten => "progress",
        CursorArt.Fadenkreuz => "crosshair",
        CursorArt.Hilfe => "help",
        CursorArt.Verboten => "not-allowed",
        CursorArt.Bewegen => "move",
        CursorArt.ResizeNs => "ns-resize",
        CursorArt.ResizeOw => "ew-resize",
        CursorArt.ResizeNoSw => "nesw-resize",
        CursorArt.ResizeNwSo => "nwse-resize",
        CursorArt.Verborgen => "none",
        _ => "default"
    };

    /// <summary>
    /// NaN gives min. Infinities survive truncation and are clamped to min or max, and -0.5
    /// truncates to 0.
    /// </summary>
    public static int Ganz(double wert, int min, int max) =>
        double.IsNaN(wert) ? min : (int)Math.Clamp(Math.Truncate(wert), min, max);

    private static EingabeEreignis Zeiger(EingabeArt art, ReadOnlySpan<double> satz, ModifierKeys mod, long zeit)
    {
        // Type 1 is touch and 2 is pen; 0, -1 and anything else count as mouse.
        var weil = Ganz(satz[3], -1, 100) switch
        {
            1 => ZeigerArt.Touch,
            2 => ZeigerArt.Stift,
            _ => ZeigerArt.Maus
        };
        // The slot holds the index of the button that changed, 0 to 4; -1 or 5 means no button
        // changed.
        var aktionstaste = Ganz(satz[7], -1, 5) switch
        {
            0 => ZeigerTasten.Links,
            1 => ZeigerTasten.Mitte,
            2 => ZeigerTasten.Rechts,
            3 => ZeigerTasten.X1,
            4 => ZeigerTasten.X2,
            _ => ZeigerTasten.Keine
        };
        var alle = (ZeigerTasten)(byte)Ganz(satz[6], 0, 31);
        // A move that reports a changed button is reclassified as a down or an up, depending on
        // whether that button is now in the held mask.
        if (art == EingabeArt.ZeigerBewegt && aktionstaste != ZeigerTasten.Keine)
        {
            art = (alle & aktionstaste) != 0 ? EingabeArt.ZeigerRunter : EingabeArt.ZeigerHoch;
        }
        else if (art is not (EingabeArt.ZeigerRunter or EingabeArt.ZeigerHoch))
        {
            // Only down and up events keep an action button; all other kinds clear it.
            aktionstaste = ZeigerTasten.Keine;
        }
        var id = (uint)Ganz(satz[2], 0, int.MaxValue);
        // Unlike the other slots, pressure is passed through unclamped.
        return EingabeEreignis.Zeiger(art, id, weil, new Point(Lage(satz[4]), Lage(satz[5])),
            alle, aktionstaste, mod, zeit, (float)satz[9]);
    }

    private static double Endlich(double wert) => double.IsFinite(wert) ? wert : 0;

    internal static Point AblageLage(ReadOnlySpan<double> satz) => new(Lage(satz[4]), Lage(satz[5]));

    internal static DragDropEffects AblageErlaubt(double wert)
    {
        // No allowed effect at all is read as Copy. Otherwise only the Copy, Move and Link bits
        // are kept.
        var erlaubt = (DragDropEffects)Ganz(wert, 0, 7);
        return erlaubt == DragDropEffects.None
            ? DragDropEffects.Copy
            : erlaubt & (DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
    }

    private static DataObject? Vorschau(double typen)
    {
        // Bit 1 stands for files, bit 2 for text and bit 4 for addresses. Each adds an empty entry
        // so that only the type is visible, and 0 gives no preview.
        var t = Ganz(typen, 0, 7);
        if (t == 0) { return null; }
        var objekt = new DataObject();
        if ((t & 1) != 0) { objekt.SetDateien(Array.Empty<Datei>()); }
        if ((t & 2) != 0) { objekt.SetText(""); }
        if ((t & 4) != 0) { objekt.SetAdressen(Array.Empty<Uri>()); }
        return objekt;
    }

    /// <summary>
    /// When several effects are set, copy wins over move, and move wins over link.
    /// </summary>
    internal static string DropEffect(DragDropEffects wirkung) =>
        (wirkung & DragDropEffects.Copy) != 0 ? "copy" :
        (wirkung & DragDropEffects.Move) != 0 ? "move" :
        (wirkung & DragDropEffects.Link) != 0 ? "link" : "none";

    /// <summary>
    /// NaN gives 0, and infinities are clamped to ±MaxLage.
    /// </summary>
    private static double Lage(double wert) => double.IsNaN(wert) ? 0 : Math.Clamp(wert, -MaxLage, MaxLage);

    /// <summary>
    /// Non-finite sides give 1; others are kept within 1 to 100000.
    /// </summary>
    private static double Seite(double wert) => double.IsFinite(wert) ? Math.Clamp(wert, 1, 100_000) : 1;
}
