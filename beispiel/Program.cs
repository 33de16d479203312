// Das Beispiel: startet den Browser-Host im Element "flaeche", öffnet eine Fläche
// und tut für jede Aufgabe des Hosts den Teil der Anwendung. Jede Eingabe, jede
// Änderung der Fläche und der Darstellung steht als eine Zeile in der Konsole.
using System.Runtime.InteropServices;
using System.Text;
using Wellavik.UI.Automation;
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Hosts.Browser;
using Wellavik.UI.Hosts.Drucken;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;
using Wellavik.UI.Threading;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("browser")]

// The dispatcher is created before the host starts; Beispiel uses it to defer drawing a square
// until after the input event has been handled.
var dispatcher = new Dispatcher();
try
{
    // Starting with an empty element name is expected to fail; only an ArgumentException is caught
    // and logged, and any other exception ends the program before the real start below.
    await BrowserStart.StarteAsync("");
}
catch (ArgumentException)
{
    Console.WriteLine("Start: leeres Element abgelehnt");
}

var host = await BrowserStart.StarteAsync("flaeche");
host.SystemDarstellungGeaendert += d => Console.WriteLine(
    $"Darstellung: dunkel={d.Dunkel} kontrast={d.Kontrast} akzent={Beispiel.Hex(d.Akzent)} bewegungReduziert={d.BewegungReduziert}");
BrowserFenster? fenster = null;
// The window is created inside the callback given to Starte, so it is assigned only once that
// callback has run.
host.Starte(() => fenster = host.ErzeugeBrowserFenster(new FensterOptionen { Titel = "Wellavik-Beispiel" }));
// The null-forgiving reads here and below rely on the Starte callback having already run. The
// instance is not stored, but the handlers it registers on the window keep it alive.
_ = new Beispiel(fenster!, dispatcher);
Console.WriteLine($"Host gestartet: Fläche {fenster!.Kennung}");
// Die Anwendung läuft weiter; die Seite ruft sie über ihre Takte.
await Task.Delay(Timeout.Infinite);

/// <summary>Der Teil der Anwendung: malt Quadrate, druckt Eingaben, bedient
/// Zwischenablage, Dateien, Druck, Pipette und die Barriere.</summary>
internal sealed class Beispiel
{
    /// <summary>
    /// These values are written straight into the pixel array of the surface, one uint per pixel.
    /// </summary>
    private const uint Hintergrund = 0xFFF0F0F0, Quadratfarbe = 0xFF2060C0;
    /// <summary>
    /// The square's edge is in window units; Fuelle multiplies it by the window's scaling, so at
    /// scaling 1.5 a square is 30 device pixels wide.
    /// </summary>
    private const double Kante = 20;
    private static readonly Cursorbild Bild = new(16, 16, Enumerable.Repeat(0xFFC02020u, 256).ToArray());
    private readonly BrowserFenster _fenster;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Every clicked position is kept so that a full redraw can paint all squares again on a new
    /// surface.
    /// </summary>
    private readonly List<Point> _quadrate = [];
    /// <summary>
    /// Collects the device-pixel rectangles changed since the last frame; Male passes them to the
    /// window and then empties the list.
    /// </summary>
    private readonly List<PixelRechteck> _geaendert = [];
    private readonly Barrierebaum _baum = new();
    /// <summary>
    /// A 1 by 1 placeholder: _alles starts true, so the first frame replaces it with a surface of
    /// the window's real size.
    /// </summary>
    private PixelFlaeche _flaeche = new(1, 1);
    private bool _alles = true;
    private bool _angekreuzt;
    /// <summary>
    /// Raised on every SetzeBaum, so each tree state carries a higher version than the one before.
    /// </summary>
    private long _version;

    public Beispiel(BrowserFenster fenster, Dispatcher dispatcher)
    {
        _fenster = fenster;
        _dispatcher = dispatcher;
        fenster.Eingabe += BeiEingabe;
        fenster.BildTakt += Male;
        fenster.Geaendert += a =>
        {
            Console.WriteLine($"Fenster: {a.Art} {a.Groesse.Width}x{a.Groesse.Height} skalierung={a.Skalierung}");
            // Nur eine neue Größe oder Skalierung verlangt eine neue Fläche.
            if (a.Art is not (FensterAenderungsArt.Groesse or FensterAenderungsArt.Skalierung)) return;
            _alles = true;
            fenster.FordereBildAn();
        };
        fenster.SetzeTexteingabe(new TexteingabeZustand(true, new Rect(8, 8, 1, 20)));
        ((IHostAblage)fenster).SetzeAblageziel(new EingabeVerwaltung { AblageWirkung = DragDropEffects.Copy });
        // The action handler is subscribed and the first tree state is set before the tree is
        // handed to the window, so the window never receives an empty tree.
        _baum.Ausgefuehrt += BeiAktion;
        SetzeBaum();
        fenster.SetzeBarriere(_baum);
        fenster.Zeige();
        // The first frame request; because _alles is still true, it paints the whole surface.
        fenster.FordereBildAn();
    }

    public static string Hex(Color farbe) => $"#{farbe.R:X2}{farbe.G:X2}{farbe.B:X2}";

    private void Male(long zeit)
    {
        if (_alles)
        {
            // Device size is window size times scaling, rounded, with at least 1 pixel per side:
            // 800 by 600 at scaling 1.25 gives 1000 by 750.
            _flaeche = new PixelFlaeche(Math.Max(1, (int)Math.Round(_fenster.Groesse.Width * _fenster.Skalierung)),
                Math.Max(1, (int)Math.Round(_fenster.Groesse.Height * _fenster.Skalierung)));
            Array.Fill(_flaeche.Pixel, Hintergrund);
            foreach (var lage in _quadrate) Fuelle(lage);
            // The rectangles Fuelle just added while repainting are dropped, because the single
            // full rectangle added next already covers them.
            _geaendert.Clear();
            _geaendert.Add(_flaeche.Gesamt);
            _alles = false;
        }
        // A frame with no changes sends nothing to the window.
        if (_geaendert.Count == 0) return;
        // The span points into the list's own storage, so the list must stay unchanged until this
        // call returns; it is emptied only afterwards.
        _fenster.ZeigeBereiche(CollectionsMarshal.AsSpan(_geaendert), _flaeche);
        _geaendert.Clear();
    }

    // Ein Quadrat um die Lage, in Gerätepixeln.
    private void Fuelle(Point lage)
    {
        var s = _fenster.Skalierung;
        // The square is centred on the position. At (100, 50) with scaling 2 it starts at (180,
        // 80) and is 40 by 40; Schnitt then clips it to the surface.
        var bereich = new PixelRechteck((int)Math.Round((lage.X - Kante / 2) * s), (int)Math.Round((lage.Y - Kante / 2) * s),
            (int)Math.Round(Kante * s), (int)Math.Round(Kante * s)).Schnitt(_flaeche.Gesamt);
        // A square lying wholly outside the surface paints nothing and adds no rectangle.
        if (bereich.IstLeer) return;
        for (var y = bereich.Y; y < bereich.Unten; y++)
            _flaeche.Pixel.AsSpan(y * _flaeche.Breite + bereich.X, bereich.Breite).Fill(Quadratfarbe);
        _geaendert.Add(bereich);
    }

    private void BeiEingabe(EingabeEreignis e)
    {
        Console.WriteLine("Eingabe: " + Beschreibe(e));
        if (e.Art == EingabeArt.ZeigerRunter)
        {
            // The position is copied into a local, so the posted action captures only the point
            // and not the event.
            var lage = e.Lage;
            // The square is recorded, painted and its frame requested later, when the dispatcher
            // runs the action, not inside the input handler.
            _dispatcher.Poste(() =>
            {
                Console.WriteLine($"Dispatcher: Quadrat bei {lage.X},{lage.Y}");
                _quadrate.Add(lage);
                Fuelle(lage);
                _fenster.FordereBildAn();
            });
        }
        else if (e.Art == EingabeArt.AblageAbgelegt && e.Daten is { } daten)
        {
            // Each list of the dropped data is null until it has been set; ?? [] turns that case
            // into no output.
            foreach (var datei in daten.Dateien ?? []) Console.WriteLine($"Abgelegt: Datei {datei.Name} {Lies(datei)}");
            if (daten.Text is { } text) Console.WriteLine($"Abgelegt: Text {text}");
            foreach (var adresse in daten.Adressen ?? []) Console.WriteLine($"Abgelegt: Adresse {adresse}");
        }
        else if (e.Art == EingabeArt.TasteRunter)
        {
            // HasFlag tests only Control, so Control together with Shift or Alt still counts as a
            // shortcut.
            BeiTaste(e.Schluessel, e.Umschalttasten.HasFlag(ModifierKeys.Control));
        }
    }

    private void BeiTaste(Key taste, bool strg)
    {
        switch (taste)
        {
            case Key.C when strg:
                _fenster.SchreibeText("Kopiert aus Wellavik");
                Console.WriteLine("Kopiert: Kopiert aus Wellavik");
                break;
            case Key.V when strg:
                Console.WriteLine($"Eingefügt: {_fenster.LeseText()}");
                break;
            case Key.O when strg:
                Oeffne();
                break;
            case Key.S when strg:
                Speichere();
                break;
            case Key.P when strg:
                Drucke();
                break;
            case Key.E when strg:
                Pipette();
                break;
            case Key.F11:
                // Fullscreen goes back to Normal, and every other state, such as Maximized, goes
                // to Fullscreen.
                _fenster.SetzeZustand(_fenster.Zustand == WindowState.Fullscreen ? WindowState.Normal : WindowState.Fullscreen);
                break;
            case Key.F2:
                _fenster.SetzeCursor(new Cursor(CursorArt.Fadenkreuz));
                break;
            case Key.F3:
                _fenster.SetzeCursor(new Cursor(Bild, 8, 8, CursorArt.Zeigen));
                break;
            case Key.Escape:
                _fenster.Dispose();
                break;
        }
    }

    private static string Beschreibe(in EingabeEreignis e) => e.Art switch
    {
        EingabeArt.Rad => $"Rad x={e.Lage.X} y={e.Lage.Y} dx={e.RadX} dy={e.RadY}",
        EingabeArt.TasteRunter or EingabeArt.TasteHoch =>
            $"{e.Art} {e.Schluessel} mod={e.Umschalttasten} wiederholung={e.Wiederholung}",
        EingabeArt.Text => $"Text {e.Zeichen}",
        EingabeArt.KompositionBeginn or EingabeArt.KompositionAenderung or EingabeArt.KompositionEnde =>
            $"{e.Art} text={e.Kompositionstext} caret={e.Caret}",
        EingabeArt.AblageDarueber or EingabeArt.AblageVerlassen or EingabeArt.AblageAbgelegt =>
            $"{e.Art} x={e.Lage.X} y={e.Lage.Y} dateien={e.Daten?.Dateien is not null} text={e.Daten?.Text is not null} adressen={e.Daten?.Adressen is not null} erlaubt={e.Erlaubt}",
        _ => $"{e.Art} x={e.Lage.X} y={e.Lage.Y} tasten={e.Tasten} aktion={e.Aktionstaste} zeiger={e.ZeigerArt} mod={e.Umschalttasten}"
    };

    // Die ersten Bytes einer Datei als Text.
    private static string Lies(Datei datei)
    {
        using var strom = datei.OeffneLesen();
        var puffer = new byte[64];
        // With throwOnEndOfStream set to false, a file shorter than 64 bytes returns what it has;
        // a multi-byte character cut off at byte 64 decodes as a replacement character.
        var anzahl = strom.ReadAtLeast(puffer, puffer.Length, false);
        return Encoding.UTF8.GetString(puffer, 0, anzahl);
    }

    /// <summary>
    /// Called from the key handler without being awaited, so its output appears only after the
    /// dialog has closed.
    /// </summary>
    private async void Oeffne()
    {
        var dateien = await _fenster.OeffneAsync(new DateiOeffnenOptionen
        {
            Dateitypen = [new Dateityp("Texte", ["*.txt"], ["text/plain"]), new Dateityp("Bilder", ["*.png"], ["image/png"])],
            Mehrfach = true
        });
        // A cancelled dialog yields an empty list, which prints a count of 0.
        Console.WriteLine($"Dateien: {dateien.Count}");
        foreach (var datei in dateien) Console.WriteLine($"Datei: {datei.Name} {datei.Groesse} {Lies(datei)}");
    }

    private async void Speichere()
    {
        var ziel = await _fenster.SpeichereAsync(new DateiSpeichernOptionen { Vorschlag = "notiz", Standardendung = "txt" });
        // A null target means the save dialog was cancelled.
        if (ziel is null)
        {
            Console.WriteLine("Gespeichert: nichts");
            return;
        }
        // The using block closes the stream before the log line; closing a browser file's write
        // stream ends the file at the page, which hands its bytes on.
        using (var strom = ziel.OeffneSchreiben()) strom.Write("Notiz aus Wellavik"u8);
        Console.WriteLine($"Gespeichert: {ziel.Name}");
    }

    private async void Drucke()
    {
        var gedruckt = await ((IDruckdienst)_fenster).DruckeAsync(new Druckauftrag(2, "Beispiel", Seiteneinrichtung.A4));
        Console.WriteLine($"Gedruckt: {gedruckt}");
    }

    private async void Pipette()
    {
        var pipette = (IPipette)_fenster;
        // Whether a colour can be picked is checked first, and WaehleAsync is called only when it
        // can.
        if (!pipette.KannWaehlen)
        {
            Console.WriteLine("Farbe: keine Pipette");
            return;
        }
        var farbe = await pipette.WaehleAsync();
        Console.WriteLine(farbe is { } f ? $"Farbe: {Hex(f)}" : "Farbe: keine");
    }

    // Ein Fenster mit Knopf, Kästchen und Textfeld.
    private void SetzeBaum()
    {
        const AutomationZustand Bedienbar = AutomationZustand.Aktiviert | AutomationZustand.Fokussierbar;
        // The root lists nodes 2, 3 and 4 as its children, and BarriereStand derives their parents
        // from that list. The checkbox state is read from _angekreuzt each time the tree is built.
        _baum.Setze(new BarriereStand(++_version,
            new BarriereKnoten { Id = 1, Rolle = AutomationRolle.Window, Name = "Beispiel", Kinder = [2, 3, 4] },
            [
                new BarriereKnoten { Id = 2, Rolle = AutomationRolle.Button, Name = "Speichern", Zustand = Bedienbar,
                    Muster = BarriereMuster.Aufrufbar, Rechteck = new Rect(20, 40, 120, 32) },
                new BarriereKnoten { Id = 3, Rolle = AutomationRolle.CheckBox, Name = "Automatisch sichern", Zustand = Bedienbar,
                    Muster = BarriereMuster.Umschaltbar, Umschaltzustand = _angekreuzt ? ToggleState.On : ToggleState.Off,
                    Rechteck = new Rect(20, 80, 200, 24) },
                new BarriereKnoten { Id = 4, Rolle = AutomationRolle.Edit, Name = "Name", Zustand = Bedienbar | AutomationZustand.Editierbar,
                    Rechteck = new Rect(20, 112, 200, 28) }
            ]));
    }

    private void BeiAktion(int id, BarriereAktion aktion)
    {
        // Knoten returns null for an unknown id, and the log line then has an empty name.
        Console.WriteLine($"Barriere: {_baum.Stand.Knoten(id)?.Name} {aktion}");
        if (id == 3 && aktion == BarriereAktion.Umschalten)
        {
            // Nodes are init-only, so toggling flips the field and builds a complete new tree
            // state with a higher version.
            _angekreuzt = !_angekreuzt;
            SetzeBaum();
        }
        else if (id == 2 && aktion == BarriereAktion.Aufrufen)
        {
            // Melde passes the announcement to listeners only while the tree is active; otherwise
            // the announcement is dropped.
            _baum.Melde(new BarriereEreignis(BarriereEreignisArt.Angesagt, 2, "Gespeichert", AutomationLiveSetting.Polite));
        }
    }
}
