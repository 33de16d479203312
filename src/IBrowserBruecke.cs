/*
 * Defines the calls the host makes into the page, each addressed by a window number. The core
 * members on top have no body and must be implemented. Each later member has a default body: the
 * capability flags report false, HoleDatei returns -1, and the rest do nothing, so a minimal
 * bridge can skip them.
 */
namespace Wellavik.UI.Hosts.Browser;

/// <summary>Die wenigen Sprünge zur Seite, von denen das WELLAVIK.UI-Gerüst lebt.</summary>
public interface IBrowserBruecke
{
    void Oeffne(int fenster, string element);
    void Schliesse(int fenster);
    void Zeige(int fenster);
    void Zeichne(int fenster, int breite, int hoehe, ReadOnlySpan<int> rechtecke, ReadOnlySpan<byte> rgba);
    void FordereBildAn(int fenster);
    /// <summary>
    /// Fills the span with pending event data and returns an int count.
    /// </summary>
    int HoleEreignisse(int fenster, Span<double> ziel);
    string HoleText(int fenster, int index);
    void SetzeCursor(int fenster, string css);
    void SetzeTexteingabe(int fenster, int modus, double x, double y, double breite, double hoehe);
    void SchreibeZwischenablage(int fenster, string text);

    void SetzeTitel(int fenster, string titel);

    void SetzeAblagewirkung(int fenster, string wirkung) { }

    void SetzeVollbild(int fenster, bool an) { }

    void Barriere(int fenster, string satz) { }

    void SetzeTastatur(int fenster, string eingabemodus, string eingabetaste) { }

    /// <summary>
    /// The default false declares that file picking is unsupported, matching the empty
    /// WaehleDateien and the -1 from HoleDatei.
    /// </summary>
    bool KannDateien => false;

    void WaehleDateien(int fenster, int anfrage, int art, string typen, bool mehrfach, string vorschlag) { }

    /// <summary>
    /// The default -1 is the result when no file data is available.
    /// </summary>
    int HoleDatei(int fenster, int anfrage, int index, double stelle, Span<byte> ziel) => -1;

    void SchreibeDatei(int fenster, int anfrage, int index, ReadOnlySpan<byte> daten) { }

    bool KannDrucken => false;

    void DruckeSeite(int fenster, int auftrag, ReadOnlySpan<byte> png) { }

    void Drucke(int fenster, int auftrag, string titel, double breiteMm, double hoeheMm) { }

    bool KannPipette => false;

    void Pipette(int fenster, int anfrage) { }

    void BeendeDatei(int fenster, int anfrage, int index, bool schreiben) { }
}
