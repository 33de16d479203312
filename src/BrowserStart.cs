using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices.JavaScript;
using System.Runtime.Versioning;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Plattform;

namespace Wellavik.UI.Hosts.Browser;

/// <summary>Die Schlüssel des Browsers nach dem Code des KeyboardEvent, eins je
/// Tabelleneintrag.</summary>
internal static class BrowserTasten
{
    /// <summary>Die Tabelle, ein Eintrag je Code; beide Felder sind gleich lang
    /// und in derselben Reihenfolge.</summary>
    public static (string[] Kodes, int[] Schluessel) Tabelle()
    {
        var eintraege = new List<(string Code, Key Key)>
        {
            ("Backspace", Key.Backspace),
            ("Tab", Key.Tab),
            ("Enter", Key.Enter),
            ("NumpadEnter", Key.Enter),
            ("Escape", Key.Escape),
            ("Space", Key.Space),
            ("PageUp", Key.PageUp),
            ("PageDown", Key.PageDown),
            ("End", Key.End),
            ("Home", Key.Home),
            ("ArrowLeft", Key.ArrowLeft),
            ("ArrowUp", Key.ArrowUp),
            ("ArrowRight", Key.ArrowRight),
            ("ArrowDown", Key.ArrowDown),
            ("Insert", Key.Insert),
            ("Delete", Key.Delete),
            ("PrintScreen", Key.PrintScreen),
            ("Pause", Key.Pause),
            ("CapsLock", Key.CapsLock),
            ("NumLock", Key.NumLock),
            ("ScrollLock", Key.ScrollLock),
            ("ContextMenu", Key.ContextMenu),
            ("NumpadMultiply", Key.NumpadMultiply),
            ("NumpadAdd", Key.NumpadAdd),
            ("NumpadComma", Key.NumpadComma),
            ("NumpadSubtract", Key.NumpadSubtract),
            ("NumpadDecimal", Key.NumpadDecimal),
            ("NumpadDivide", Key.NumpadDivide),
            ("ShiftLeft", Key.LeftShift),
            ("ShiftRight", Key.RightShift),
            ("ControlLeft", Key.LeftCtrl),
            ("ControlRight", Key.RightCtrl),
            ("AltLeft", Key.LeftAlt),
            ("AltRight", Key.RightAlt),
            ("MetaLeft", Key.LeftMeta),
            ("MetaRight", Key.RightMeta),
            ("Semicolon", Key.Semikolon),
            ("Equal", Key.Gleich),
            ("Comma", Key.Komma),
            ("Minus", Key.Minus),
            ("Period", Key.Punkt),
            ("Slash", Key.Schraegstrich),
            ("Backquote", Key.Gravis),
            ("BracketLeft", Key.LinkeEckklammer),
            ("Backslash", Key.Rueckstrich),
            ("BracketRight", Key.RechteEckklammer),
            ("Quote", Key.Apostroph),
            // Die ISO-Taste links neben der Y-Taste
            ("IntlBackslash", Key.IntlBackslash)
        };
        // Die Ziffern der Kopfzeile und je die des Ziffernblocks
        for (var zahl = 0; zahl < 10; zahl++)
        {
            // Digits map to 22 upward and keypad digits to 58 upward, for example Digit3 to 25 and
            // Numpad3 to 61.
            eintraege.Add(("Digit" + zahl, (Key)(22 + zahl)));
            eintraege.Add(("Numpad" + zahl, (Key)(58 + zahl)));
        }

        for (var buchstabe = 0; buchstabe < 26; buchstabe++)
        {
            // Letters map to 32 upward, so KeyA is 32 and KeyZ is 57, which sits right below
            // Numpad0 at 58.
            eintraege.Add(("Key" + (char)('A' + buchstabe), (Key)(32 + buchstabe)));
        }

        for (var ziffer = 0; ziffer < 24; ziffer++)
        {
            // F1 is 74 and F24 is 97.
            eintraege.Add(("F" + (ziffer + 1), (Key)(74 + ziffer)));
        }

        var kodes = new string[eintraege.Count];
        var schluessel = new int[eintraege.Count];
        for (var eintrag = 0; eintrag < eintraege.Count; eintrag++)
        {
            kodes[eintrag] = eintraege[eintrag].Code;
            schluessel[eintrag] = (int)eintraege[eintrag].Key;
        }

        return (kodes, schluessel);
    }

    /// <summary>Eine Taste der Meldung; außerhalb der Tabelle unbekannt.</summary>
    public static Key Taste(double wert) =>
        wert >= 1 && wert <= 118 && wert == Math.Floor(wert) ? (Key)(byte)wert : Key.Unbekannt;
}

/// <summary>Der Anfang in der Seite: lädt die Seitenschicht einmal und legt je
/// Element einen Host auf einem freien Platz an, höchstens <see cref="MaxHosts"/>.</summary>
[SupportedOSPlatform("browser")]
public static class BrowserStart
{
    /// <summary>Die Seiten-Datei dieses Diensts, sofern die Seite keine anders
    /// benennt.</summary>
    public const string Modulpfad = "../_content/Wellavik.UI.Hosts.Browser/wellavik-ui.js";

    /// <summary>Die höchstens belegten Hostplätze je Seite.</summary>
    public const int MaxHosts = 16;

    private static readonly Hostplaetze Plaetze = new(MaxHosts);

    private static readonly ModulLader Lader = new(Lade, Modulpfad);

    /// <summary>Lädt die Seitenschicht, falls noch nicht geschehen, und legt auf
    /// einem freien Platz einen Host für das Element an.</summary>
    public static async Task<BrowserHost> StarteAsync(string element, string systemschrift = "", string? modulpfad = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(element);
        // The module load happens at most once for all hosts; the slot is only taken after it
        // completes, so a failed load uses up no slot.
        await Lader.LadeAsync(modulpfad);
        return Plaetze.Erzeuge(nummer =>
            new BrowserHost(new JsBruecke(nummer * BrowserHost.MaxFenster), element, systemschrift));
    }

    // Lädt die Seitenschicht und reicht ihr die Tastentabelle und den Takt.
    private static async Task Lade(string pfad)
    {
        await JSHost.ImportAsync("wellavik-ui", pfad);
        var (kodes, schluessel) = BrowserTasten.Tabelle();
        // The key table is handed over before the tick callback is connected, so the page already
        // has key codes by the time frames start to arrive.
        JsBruecke.SetzeTasten(kodes, schluessel);
        JsBruecke.Verbinde(Takt);
    }

    // Die seitenweite Kennung teilt sich in Platz und Fläche.
    private static void Takt(int seitenweit, double zeit)
    {
        // The unsigned cast rejects negative ids in the same check; any value at or above 16 times
        // 64, which is 1024, is dropped.
        if ((uint)seitenweit >= MaxHosts * BrowserHost.MaxFenster)
        {
            return;
        }

        // For example, page-wide id 130 resolves to slot 2, surface 2; an empty slot or a closed
        // surface swallows the tick.
        Plaetze.Host(seitenweit / BrowserHost.MaxFenster)?.Fenster(seitenweit % BrowserHost.MaxFenster)?.Takt(zeit);
    }
}
