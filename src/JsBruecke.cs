/*
 * Forwards the host's window calls to functions of a JavaScript module through JSImport bindings,
 * shifting each window number by a base that is fixed at construction. Each public interface
 * member adds Basis and calls one private static import with the same purpose. Read-only spans are
 * turned into writable spans over the same memory so that they can be marshaled as memory views.
 * The internal static imports Verbinde and SetzeTasten take no window number and are called on the
 * type directly. Pipette support is asked of JavaScript once per instance and then cached.
 */
#nullable enable
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.JavaScript;
using System.Runtime.Versioning;

namespace Wellavik.UI.Hosts.Browser;

/// <summary>
/// Die C#-Seite der Browser-Brücke: reicht die Aufrufe der Fenster an die JavaScript-Schicht
/// <c>wellavik-ui</c> durch und nimmt auf, was sie zurückgibt. Jede Fensternummer wird dabei
/// um <see cref="Basis"/> versetzt. Nur lesbare Ansichten werden über
/// <c>MemoryMarshal.CreateSpan</c> als beschreibbarer <c>Span</c> übergeben.
/// </summary>
[SupportedOSPlatform("browser")]
internal sealed partial class JsBruecke : IBrowserBruecke
{
    /// <summary>
    /// Every JSImport below names this module. The JavaScript module must have been loaded under
    /// exactly this name, through JSHost.ImportAsync, before any imported function is called, or
    /// the call fails.
    /// </summary>
    private const string Modul = "wellavik-ui";

    /// <summary>
    /// The base stays the same for the whole life of the instance. With basis 100, window 3 reaches
    /// JavaScript as 103.
    /// </summary>
    public JsBruecke(int basis) => Basis = basis;

    /// <inheritdoc/>
    public int Basis { get; }

    /// <inheritdoc/>
    public void Oeffne(int fenster, string element) => JsOeffne(Basis + fenster, element);

    /// <inheritdoc/>
    public void Schliesse(int fenster) => JsSchliesse(Basis + fenster);

    /// <inheritdoc/>
    public void Zeige(int fenster) => JsZeige(Basis + fenster);

    /// <inheritdoc/>
    public void Zeichne(int fenster, int breite, int hoehe, ReadOnlySpan<int> rechtecke,
        ReadOnlySpan<byte> rgba)
        => JsZeichne(Basis + fenster, breite, hoehe, Beschreibbar(rechtecke), Beschreibbar(rgba));

    /// <inheritdoc/>
    public void FordereBildAn(int fenster) => JsFordereBildAn(Basis + fenster);

    /// <inheritdoc/>
    public int HoleEreignisse(int fenster, Span<double> ziel)
        => JsHoleEreignisse(Basis + fenster, ziel);

    /// <inheritdoc/>
    public string? HoleText(int fenster, int index) => JsHoleText(Basis + fenster, index);

    /// <inheritdoc/>
    public void SetzeCursor(int fenster, string css) => JsSetzeCursor(Basis + fenster, css);

    /// <inheritdoc/>
    public void SetzeAblagewirkung(int fenster, string wirkung)
        => JsSetzeAblagewirkung(Basis + fenster, wirkung);

    /// <inheritdoc/>
    public void SetzeTexteingabe(int fenster, int modus, double x, double y, double breite,
        double hoehe) => JsSetzeTexteingabe(Basis + fenster, modus, x, y, breite, hoehe);

    /// <inheritdoc/>
    public void SchreibeZwischenablage(int fenster, string text)
        => JsSchreibeZwischenablage(Basis + fenster, text);

    /// <inheritdoc/>
    public void SetzeTitel(int fenster, string titel)
        => JsSetzeTitel(Basis + fenster, titel);

    /// <inheritdoc/>
    public void SetzeVollbild(int fenster, bool an) => JsSetzeVollbild(Basis + fenster, an);

    /// <inheritdoc/>
    public void Barriere(int fenster, string satz) => JsBarriere(Basis + fenster, satz);

    /// <inheritdoc/>
    public bool KannDateien => true;

    /// <inheritdoc/>
    public void WaehleDateien(int fenster, int anfrage, int art, string typen, bool mehrfach,
        string vorschlag)
        => JsWaehleDateien(Basis + fenster, anfrage, art, typen, mehrfach, vorschlag);

    /// <inheritdoc/>
    public int HoleDatei(int fenster, int anfrage, int index, double stelle, Span<byte> ziel)
        => JsHoleDatei(Basis + fenster, anfrage, index, stelle, ziel);

    /// <inheritdoc/>
    public void SchreibeDatei(int fenster, int anfrage, int index, ReadOnlySpan<byte> daten)
        => JsSchreibeDatei(Basis + fenster, anfrage, index, Beschreibbar(daten));

    /// <inheritdoc/>
    public void BeendeDatei(int fenster, int anfrage, int index, bool schreiben)
        => JsBeendeDatei(Basis + fenster, anfrage, index, schreiben);

    /// <inheritdoc/>
    public bool KannDrucken => true;

    /// <summary>
    /// Null means JavaScript has not been asked yet. The first read of KannPipette stores the
    /// answer, so later reads make no interop call and never see a changed answer.
    /// </summary>
    private bool? _kannPipette;

    /// <inheritdoc/>
    public bool KannPipette => _kannPipette ??= JsKannPipette();

    /// <inheritdoc/>
    public void Pipette(int fenster, int anfrage) => JsPipette(Basis + fenster, anfrage);

    /// <inheritdoc/>
    public void DruckeSeite(int fenster, int auftrag, ReadOnlySpan<byte> png)
        => JsDruckeSeite(Basis + fenster, auftrag, Beschreibbar(png));

    /// <inheritdoc/>
    public void Drucke(int fenster, int auftrag, string titel, double breiteMm, double hoeheMm)
        => JsDrucke(Basis + fenster, auftrag, titel, breiteMm, hoeheMm);

    /// <summary>
    /// Eine nur lesbare Ansicht als beschreibbare Ansicht aufs selbe Gedächtnis:
    /// <c>GetReference</c> holt den Verweis auf ihr erstes Glied, <c>CreateSpan</c> baut den
    /// <c>Span</c> gleicher Länge darüber.
    /// </summary>
    private static Span<T> Beschreibbar<T>(ReadOnlySpan<T> nurLesen)
        => MemoryMarshal.CreateSpan(ref MemoryMarshal.GetReference(nurLesen), nurLesen.Length);

    /// <summary>
    /// Hands JavaScript a C# callback as a function of two numbers, so the int and the double both
    /// arrive as JavaScript numbers. Unlike the window methods, nothing here is offset by Basis.
    /// </summary>
    [JSImport("verbinde", Modul)]
    internal static partial void Verbinde(
        [JSMarshalAs<JSType.Function<JSType.Number, JSType.Number>>] Action<int, double> takt);

    /// <summary>
    /// Die Tastencodes und parallel dazu die Tastennummern an die JavaScript-Schicht
    /// durchreichen.
    /// </summary>
    [JSImport("setzeTasten", Modul)]
    internal static partial void SetzeTasten(
        [JSMarshalAs<JSType.Array<JSType.String>>] string?[] codes,
        [JSMarshalAs<JSType.Array<JSType.Number>>] int[] tasten);

    /// <summary>
    /// The window number passed to each private import already includes Basis. Each private import
    /// is called from exactly one instance wrapper.
    /// </summary>
    [JSImport("oeffne", Modul)]
    private static partial void JsOeffne(int fenster, string element);

    [JSImport("schliesse", Modul)]
    private static partial void JsSchliesse(int fenster);

    [JSImport("zeige", Modul)]
    private static partial void JsZeige(int fenster);

    /// <summary>
    /// Both spans are passed as memory views, and the .NET interop layer keeps those valid only
    /// while the call runs. The JavaScript side must copy any data it wants to keep.
    /// </summary>
    [JSImport("zeichne", Modul)]
    private static partial void JsZeichne(int fenster, int breite, int hoehe,
        [JSMarshalAs<JSType.MemoryView>] Span<int> rechtecke,
        [JSMarshalAs<JSType.MemoryView>] Span<byte> rgba);

    [JSImport("fordereBildAn", Modul)]
    private static partial void JsFordereBildAn(int fenster);

    /// <summary>
    /// The int result goes straight back to HoleEreignisse. The ziel parameter is a view into the
    /// caller's buffer, so whatever JavaScript writes there lands in that buffer.
    /// </summary>
    [JSImport("holeEreignisse", Modul)]
    private static partial int JsHoleEreignisse(int fenster,
        [JSMarshalAs<JSType.MemoryView>] Span<double> ziel);

    /// <summary>
    /// The string may come back as null, and HoleText passes it on unchanged.
    /// </summary>
    [JSImport("holeText", Modul)]
    private static partial string? JsHoleText(int fenster, int index);

    [JSImport("setzeCursor", Modul)]
    private static partial void JsSetzeCursor(int fenster, string css);

    [JSImport("setzeAblagewirkung", Modul)]
    private static partial void JsSetzeAblagewirkung(int fenster, string wirkung);

    /// <summary>
    /// The position and size travel as doubles alongside the int mode, and none of them is offset.
    /// </summary>
    [JSImport("setzeTexteingabe", Modul)]
    private static partial void JsSetzeTexteingabe(int fenster, int modus, double x, double y,
        double breite, double hoehe);

    /// <summary>
    /// This import is wrapped by SetzeTastatur further down, which adds Basis in the same way as
    /// the other wrappers.
    /// </summary>
    [JSImport("setzeTastatur", Modul)]
    private static partial void JsSetzeTastatur(int fenster, string eingabemodus,
        string eingabetaste);

    [JSImport("schreibeZwischenablage", Modul)]
    private static partial void JsSchreibeZwischenablage(int fenster, string text);

    [JSImport("setzeTitel", Modul)]
    private static partial void JsSetzeTitel(int fenster, string titel);

    [JSImport("setzeVollbild", Modul)]
    private static partial void JsSetzeVollbild(int fenster, bool an);

    /// <inheritdoc/>
    public void SetzeTastatur(int fenster, string eingabemodus, string eingabetaste)
        => JsSetzeTastatur(Basis + fenster, eingabemodus, eingabetaste);

    [JSImport("barriere", Modul)]
    private static partial void JsBarriere(int fenster, string satz);

    /// <summary>
    /// The five parameters after the window number, including the typen string and the mehrfach
    /// flag, pass through unchanged.
    /// </summary>
    [JSImport("waehleDateien", Modul)]
    private static partial void JsWaehleDateien(int fenster, int anfrage, int art, string typen,
        bool mehrfach, string vorschlag);

    /// <summary>
    /// stelle is a double, which matches JavaScript's number type, so positions beyond the int
    /// range can be passed exactly up to 2^53. The int result goes back to HoleDatei unchanged.
    /// </summary>
    [JSImport("holeDatei", Modul)]
    private static partial int JsHoleDatei(int fenster, int anfrage, int index, double stelle,
        [JSMarshalAs<JSType.MemoryView>] Span<byte> ziel);

    /// <summary>
    /// daten arrives here as a span that Beschreibbar made writable, but only so that it can be
    /// marshaled as a memory view.
    /// </summary>
    [JSImport("schreibeDatei", Modul)]
    private static partial void JsSchreibeDatei(int fenster, int anfrage, int index,
        [JSMarshalAs<JSType.MemoryView>] Span<byte> daten);

    [JSImport("beendeDatei", Modul)]
    private static partial void JsBeendeDatei(int fenster, int anfrage, int index, bool schreiben);

    /// <summary>
    /// The page image is passed as a memory view over the caller's bytes, and like the other views
    /// it is valid only during this call.
    /// </summary>
    [JSImport("druckeSeite", Modul)]
    private static partial void JsDruckeSeite(int fenster, int auftrag,
        [JSMarshalAs<JSType.MemoryView>] Span<byte> png);

    [JSImport("drucke", Modul)]
    private static partial void JsDrucke(int fenster, int auftrag, string titel, double breiteMm,
        double hoeheMm);

    /// <summary>
    /// Takes no window number, and KannPipette calls it at most once per instance.
    /// </summary>
    [JSImport("kannPipette", Modul)]
    private static partial bool JsKannPipette();

    /// <summary>
    /// anfrage passes through unchanged; only the window number is offset.
    /// </summary>
    [JSImport("pipette", Modul)]
    private static partial void JsPipette(int fenster, int anfrage);
}
