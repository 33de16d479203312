/*
 * Stands in for IBrowserBruecke by turning every command into a line of text in Aufrufe for
 * asserts. Events, texts and file bytes come from lists and dictionaries the test fills
 * beforehand. Events are kept as flat 10-double records that HoleEreignisse takes off the front,
 * and texts are referred to by their index in Texte.
 */
namespace Wellavik.UI.Hosts.Browser.Tests;

/// <summary>Steht für die Seite: zeichnet jeden Aufruf auf und reicht Sätze,
/// Texte und Dateibytes, die der Test vorgibt.</summary>
internal sealed class Testbruecke : IBrowserBruecke
{
    public List<string> Aufrufe { get; } = [];
    /// <summary>
    /// Flat storage of ten doubles per record from Satz, in the order they were added.
    /// </summary>
    public List<double> Saetze { get; } = [];
    public List<string> Texte { get; } = [];
    /// <summary>
    /// Bytes a test offers for each file of a request, read by HoleDatei.
    /// </summary>
    public Dictionary<(int Anfrage, int Index), byte[]> Dateien { get; } = [];
    /// <summary>
    /// Collects bytes from every SchreibeDatei call per file, so repeated writes append.
    /// </summary>
    public Dictionary<(int Anfrage, int Index), List<byte>> Geschrieben { get; } = [];
    /// <summary>
    /// Called before Oeffne records its call, so a throwing hook leaves no oeffne line.
    /// </summary>
    public Action<int>? BeimOeffnen { get; set; }
    /// <summary>Eine Satzzahl, die die Seite statt der wahren meldet.</summary>
    public int? Anzahl { get; set; }

    /// <summary>Hängt einen Satz an; Texte stehen als Index in der Textliste.</summary>
    public void Satz(BrowserArt art, params double[] werte)
    {
        // Slot 0 takes the kind and slot 1 stays zero; values start at slot 2, so at most 8 fit.
        var satz = new double[10];
        satz[0] = (int)art;
        werte.CopyTo(satz, 2);
        Saetze.AddRange(satz);
    }

    public int Text(string text)
    {
        Texte.Add(text);
        // The returned index is what a record carries to name this text.
        return Texte.Count - 1;
    }

    public void Oeffne(int fenster, string element) { BeimOeffnen?.Invoke(fenster); Aufrufe.Add($"oeffne {fenster} {element}"); }
    public void Schliesse(int fenster) => Aufrufe.Add($"schliesse {fenster}");
    public void Zeige(int fenster) => Aufrufe.Add($"zeige {fenster}");
    public void Zeichne(int fenster, int breite, int hoehe, ReadOnlySpan<int> rechtecke, ReadOnlySpan<byte> rgba)
        => Aufrufe.Add($"zeichne {fenster} {breite}x{hoehe} [{string.Join(",", rechtecke.ToArray())}] [{string.Join(",", rgba.ToArray())}]");
    public void FordereBildAn(int fenster) => Aufrufe.Add($"bild {fenster}");

    public int HoleEreignisse(int fenster, Span<double> ziel)
    {
        // Counts doubles, not records; whatever does not fit stays for the next call.
        var anzahl = Math.Min(ziel.Length, Saetze.Count);
        System.Runtime.InteropServices.CollectionsMarshal.AsSpan(Saetze)[..anzahl].CopyTo(ziel);
        Saetze.RemoveRange(0, anzahl);
        // Anzahl, when set, replaces the count actually copied, while the copy and removal still
        // happen.
        return Anzahl ?? anzahl;
    }

    public string HoleText(int fenster, int index) => Texte[index];
    public void SetzeCursor(int fenster, string css) => Aufrufe.Add($"cursor {css}");
    public void SetzeTexteingabe(int fenster, int modus, double x, double y, double breite, double hoehe)
        => Aufrufe.Add($"texteingabe {modus}");
    public void SchreibeZwischenablage(int fenster, string text) => Aufrufe.Add($"ablage {text}");
    public void SetzeTitel(int fenster, string titel) => Aufrufe.Add($"titel {titel}");
    public void SetzeAblagewirkung(int fenster, string wirkung) => Aufrufe.Add($"wirkung {wirkung}");
    public void SetzeVollbild(int fenster, bool an) => Aufrufe.Add($"vollbild {an}");
    public void Barriere(int fenster, string satz) => Aufrufe.Add("barriere " + satz);
    public bool KannDateien => true;
    public void WaehleDateien(int fenster, int anfrage, int art, string typen, bool mehrfach, string vorschlag)
        => Aufrufe.Add($"waehle {anfrage} {art} {mehrfach} {vorschlag}");

    public int HoleDatei(int fenster, int anfrage, int index, double stelle, Span<byte> ziel)
    {
        // Returns -1 for a file the test never offered.
        if (!Dateien.TryGetValue((anfrage, index), out var bytes)) return -1;
        // A position past the end reads from the end and yields 0 bytes.
        var rest = bytes.AsSpan((int)Math.Min(stelle, bytes.Length));
        var anzahl = Math.Min(rest.Length, ziel.Length);
        rest[..anzahl].CopyTo(ziel);
        return anzahl;
    }

    public void SchreibeDatei(int fenster, int anfrage, int index, ReadOnlySpan<byte> daten)
    {
        // The first write for a file creates its list.
        if (!Geschrieben.TryGetValue((anfrage, index), out var liste)) Geschrieben[(anfrage, index)] = liste = [];
        liste.AddRange(daten.ToArray());
    }

    public bool KannDrucken => true;
    public bool KannPipette => true;

    public void BeendeDatei(int fenster, int anfrage, int index, bool schreiben)
        => Aufrufe.Add($"beende {anfrage} {index} {schreiben}");
}
