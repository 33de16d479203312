/*
 * Hosts one drawing surface inside a browser page and connects the UI toolkit to it through a
 * bridge object that carries numbered requests out and fixed-size event records back. The host
 * calls Takt on each animation frame: it drains up to 512 ten-slot records, turns them into input,
 * window-change, file, drop, print, colour-pick and appearance notifications, raises BildTakt if a
 * frame was requested, and then mirrors the accessibility tree. Pending file choices, print jobs
 * and colour picks are matched to their replies by wrapping counters. Every public call must come
 * from the creating thread. Exceptions from handlers are gathered and the first is rethrown once
 * the tick or Dispose ends.
 */
using System.Runtime.ExceptionServices;
using System.IO;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;
using Wellavik.UI.Reaktiv;
using Wellavik.UI.Dienste;
using Wellavik.UI.Threading;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Hosts.Drucken;
using Wellavik.UI.Hosts.Plattform;

namespace Wellavik.UI.Hosts.Browser;

/// <summary>Eine Fläche im Browser: ein Vollbild-Rahmen ohne eigenen Zierrahmen.</summary>
public sealed class BrowserFenster : IHostWindow, IDisposable, IZwischenablage, IHostTexteingabe, IHostCursor, IHostBarriere, IHostEinzuege, IDateiauswahl, IDruckdienst, IPipette, IHostAblage
{
    /// <summary>Die Auflösung, mit der Seiten für den Druck gerastert werden.</summary>
    public const double DruckDpi = 200;
    /// <summary>Die größte Länge eines eingegebenen Textes.</summary>
    public const int MaxText = 4096;
    /// <summary>Die größte Länge eines Textes in der Zwischenablage.</summary>
    public const int MaxZwischenablage = 16777216;
    /// <summary>Ab dieser Nummer gehören gemeldete Dateien zu einer Ablage statt zu einer Anfrage.</summary>
    public const int AblageBasis = 1073741824;
    /// <summary>So viele Ablagen werden höchstens gleichzeitig gesammelt.</summary>
    public const int MaxOffeneAblagen = 4;
    /// <summary>So viele Dateien nimmt eine Anfrage oder Ablage höchstens an.</summary>
    public const int MaxDateien = 10000;
    /// <summary>
    /// Once this many file requests are open, Waehle first drops the ones that have already
    /// finished.
    /// </summary>
    private const int MaxAnfragen = 64;

    /// <summary>
    /// Every outgoing call passes Kennung so the bridge can tell this surface apart from others.
    /// </summary>
    private readonly IBrowserBruecke _bruecke;
    private readonly BrowserBarriere _spiegel = new();
    /// <summary>
    /// Receive buffer for one tick: 512 records of 10 doubles each. Slot 0 holds the record kind,
    /// slot 1 the time, and text travels as a text number fetched through Text.
    /// </summary>
    private readonly double[] _saetze = new double[512 * 10];
    private readonly Leinwandplan _plan = new();
    /// <summary>
    /// The thread that built the surface; PruefeThread compares every later call against it.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private Barrierebaum? _barriere;
    /// <summary>
    /// The handler is cached so that SetzeBarriere can unsubscribe exactly the instance it
    /// subscribed.
    /// </summary>
    private BarriereEreignisse? _merke;
    /// <summary>
    /// Set when a frame was asked for; Takt clears it just before raising BildTakt.
    /// </summary>
    private bool _angefordert;
    /// <summary>
    /// Set when the bridge has already been asked for a frame, so repeated requests before the next
    /// Takt send only one.
    /// </summary>
    private bool _geplant;
    /// <summary>
    /// Guards Takt against re-entry and makes FordereBildAn defer scheduling until the tick ends.
    /// </summary>
    private bool _imTakt;
    private bool _geschlossen;
    /// <summary>
    /// Local copy of the clipboard text that LeseText returns without asking the bridge.
    /// </summary>
    private string? _ablage;
    /// <summary>
    /// First exception collected during a tick or Dispose, rethrown when it finishes.
    /// </summary>
    private ExceptionDispatchInfo? _fehler;
    private readonly Dictionary<int, Dateianfrage> _anfragen = new();
    /// <summary>
    /// Files arriving for drops are collected here by drop number until the drop record itself
    /// comes in.
    /// </summary>
    private readonly Dictionary<int, List<Datei>> _ablagen = new();
    /// <summary>
    /// Insertion order of drop numbers, used to evict the oldest collection once MaxOffeneAblagen
    /// is reached.
    /// </summary>
    private readonly Queue<int> _ablageFolge = new();
    private readonly Dictionary<int, TaskCompletionSource<bool>> _druckauftraege = new();
    private EingabeVerwaltung? _ablageziel;
    /// <summary>
    /// Last drop effect sent to the bridge, so an unchanged effect is not sent again.
    /// </summary>
    private string? _ablagewirkung;
    private int _letzteAnfrage;
    private int _letzterDruck;
    private TaskCompletionSource<Color?>? _pipette;
    /// <summary>
    /// Number of the current colour pick; a reply carrying any other number is ignored.
    /// </summary>
    private int _pipettenNummer;
    internal double MaxFlaechePixel { get; set; } = 33_177_600;
    internal double MaxSkalierung { get; set; } = 8;
    /// <summary>Das Verhältnis von Geräte- zu Layoutpixeln.</summary>
    public double Skalierung { get; private set; } = 1;
    /// <summary>
    /// Last keyboard mode and enter-key kind sent, so SetzeTexteingabe only resends them when they
    /// change.
    /// </summary>
    private (string Modus, string Taste) _tastaturArt = ("", "");
    private Thickness _sicher;
    private Thickness _tastatur;
    private WindowState _zustand;

    internal BrowserFenster(int kennung, IBrowserBruecke bruecke, Size groesse)
    {
        Kennung = kennung;
        _bruecke = bruecke;
        Groesse = groesse;
    }

    /// <summary>Gibt den Barrierestand bis zum nächsten Takt weiter, wartet also nicht auf die Rückfrage der Umgebung.</summary>
    internal bool BarriereSofort { get; set; }

    /// <summary>Meldet die von der Umgebung gewünschte Darstellung der Fläche.</summary>
    internal event Action<bool, bool, string?, bool>? DarstellungGemeldet;

    /// <inheritdoc/>
    public void SetzeBarriere(Barrierebaum? baum)
    {
        // Unsubscribe from the old tree before swapping, so its events no longer reach the mirror.
        var alt = _barriere;
        if (alt != null && _merke != null) alt.Ereignisse -= _merke;
        _barriere = baum;
        // The mirror is cleared on every swap, so the new tree is sent in full on the next tick.
        LeereSpiegel();
        if (baum == null) return;
        _merke ??= (_, ereignisse) =>
        {
            _spiegel.Nimm(ereignisse);
        };
        baum.Ereignisse += _merke;
        // With BarriereSofort a frame is requested, so the next Takt can activate the tree and
        // mirror it without waiting for the browser.
        if (BarriereSofort) FordereBildAn();
    }

    /// <summary>Die Nummer der Fläche in der Umgebung.</summary>
    public int Kennung { get; }

    /// <summary>Die Leinwandgröße in Pixeln.</summary>
    public Size Groesse { get; private set; }

    /// <summary>Der belegte Randbereich in Pixeln.</summary>
    public Fenstereinzuege Einzuege => Fenstereinzuege.Begrenzt(_sicher, _tastatur, Groesse);

    /// <inheritdoc/>
    public event Action<EingabeEreignis>? Eingabe;
    /// <inheritdoc/>
    public event Action<FensterAenderung>? Geaendert;
    /// <inheritdoc/>
    public event Action<long>? BildTakt;

    /// <inheritdoc/>
    bool IPipette.KannWaehlen => !_geschlossen && _bruecke.KannPipette;

    /// <inheritdoc/>
    Task<Color?> IPipette.WaehleAsync(CancellationToken abbruch)
    {
        PruefeThread();
        if (abbruch.IsCancellationRequested) return Task.FromCanceled<Color?>(abbruch);
        // Only one pick can be open at a time: while the earlier task has not completed, a second
        // call gets null instead of a new pick.
        if (_geschlossen || !_bruecke.KannPipette || _pipette?.Task.IsCompleted == false) return Task.FromResult<Color?>(null);
        var offen = _pipette = new TaskCompletionSource<Color?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The counter wraps from int.MaxValue to 1, so pick numbers stay positive and never reuse
        // 0.
        _pipettenNummer = _pipettenNummer == int.MaxValue ? 1 : _pipettenNummer + 1;
        _bruecke.Pipette(Kennung, _pipettenNummer);
        if (abbruch.CanBeCanceled)
        {
            // The callback may run on another thread, so it only ends the task; a cancelled
            // pick left in the slot no longer blocks a new one.
            var anmeldung = abbruch.Register(() => offen.TrySetCanceled(abbruch));
            // The registration is released when the task ends by any path, so a finished pick
            // holds no reference to the token.
            offen.Task.ContinueWith(_ => anmeldung.Dispose(), TaskScheduler.Default);
        }
        return offen.Task;
    }

    /// <summary>
    /// Resolves the open pick from a colour record: slot 2 must match the current pick number, slot
    /// 3 equal to 1 means a colour was chosen, and slot 6 holds it as 0xRRGGBB.
    /// </summary>
    private void NimmFarbe(ReadOnlySpan<double> satz)
    {
        var offen = _pipette;
        if (offen == null || BrowserUebersetzer.Ganz(satz[2], 0, int.MaxValue) != _pipettenNummer) return;
        _pipette = null;
        var rgb = BrowserUebersetzer.Ganz(satz[6], 0, 0xFFFFFF);
        // Example: slot 6 value 0x3366CC splits into red 0x33, green 0x66 and blue 0xCC; the byte
        // casts keep only the low eight bits after each shift.
        offen.TrySetResult(satz[3] == 1 ? Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb) : null);
    }

    /// <inheritdoc/>
    bool IDruckdienst.KannDrucken => !_geschlossen && _bruecke.KannDrucken;

    /// <inheritdoc/>
    Task<bool> IDruckdienst.DruckeAsync(Druckauftrag auftrag, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(auftrag);
        PruefeThread();
        if (abbruch.IsCancellationRequested) return Task.FromCanceled<bool>(abbruch);
        if (_geschlossen || !_bruecke.KannDrucken) return Task.FromResult(false);
        // Starting a job ends every earlier unfinished one with false and removes it from the
        // table.
        foreach (var (alteNummer, alt) in _druckauftraege)
            if (alt.TrySetResult(false)) _druckauftraege.Remove(alteNummer);
        var nummer = _letzterDruck = _letzterDruck == int.MaxValue ? 1 : _letzterDruck + 1;
        try
        {
            // Each page is rastered at DruckDpi, encoded as PNG and sent under the job number
            // before Drucke starts the job; cancellation is checked before each page.
            for (var i = 0; i < auftrag.Seitenzahl; i++)
            {
                abbruch.ThrowIfCancellationRequested();
                var raster = Seitenraster.Rastere(auftrag, i, DruckDpi);
                using var strom = new MemoryStream();
                PngDatei.Schreibe(raster, strom);
                // GetBuffer avoids a copy, but the buffer can be longer than the data, so the span
                // is cut to the stream length.
                _bruecke.DruckeSeite(Kennung, nummer, strom.GetBuffer().AsSpan(0, (int)strom.Length));
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation during rastering returns a cancelled task and does not register the
            // job.
            return Task.FromCanceled<bool>(abbruch);
        }
        var offen = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _druckauftraege[nummer] = offen;
        var format = auftrag.Einrichtung.Seite;
        _bruecke.Drucke(Kennung, nummer, auftrag.Titel,
            Math.Round(format.Width * 25.4 / 96, 2), Math.Round(format.Height * 25.4 / 96, 2));
        if (abbruch.CanBeCanceled)
        {
            var anmeldung = abbruch.Register(() => offen.TrySetCanceled(abbruch));
            offen.Task.ContinueWith(_ => anmeldung.Dispose(), TaskScheduler.Default);
        }
        return offen.Task;
    }

    /// <inheritdoc/>
    void IHostAblage.SetzeAblageziel(EingabeVerwaltung? ziel)
    {
        // Setting a new target also forgets the last sent drop effect, so the next drag-over sends
        // its effect again.
        PruefeThread();
        _ablageziel = ziel;
        _ablagewirkung = null;
    }

    /// <summary>
    /// Tells the browser which drop effect to show while dragging; any event other than a drag-over
    /// only resets the remembered effect.
    /// </summary>
    private void MeldeAblagewirkung(in EingabeEreignis e)
    {
        if (e.Art != EingabeArt.AblageDarueber)
        {
            _ablagewirkung = null;
            return;
        }
        var ziel = _ablageziel;
        if (ziel == null || _geschlossen) return;
        // The effect is what the target accepts masked by what the drag source allows.
        var wirkung = BrowserUebersetzer.DropEffect(ziel.AblageWirkung & e.Erlaubt);
        if (wirkung == _ablagewirkung) return;
        _ablagewirkung = wirkung;
        _bruecke.SetzeAblagewirkung(Kennung, wirkung);
    }

    /// <inheritdoc/>
    public void ZeigeBereiche(ReadOnlySpan<PixelRechteck> geaendert, PixelFlaeche flaeche)
    {
        ArgumentNullException.ThrowIfNull(flaeche);
        PruefeThread();
        // Nothing is sent when the surface is closed or the plan finds no pixels to transfer.
        if (_geschlossen || _plan.Plane(geaendert, flaeche) == 0) return;
        _bruecke.Zeichne(Kennung, flaeche.Breite, flaeche.Hoehe, _plan.Rechtecke, _plan.Pixel);
    }

    /// <inheritdoc/>
    public void FordereBildAn()
    {
        PruefeThread();
        if (_geschlossen) return;
        _angefordert = true;
        // During a tick the request is only noted; Takt's finally block schedules it afterwards.
        if (!_imTakt) Plane();
    }

    /// <inheritdoc/>
    public void Zeige()
    {
        PruefeThread();
        if (!_geschlossen) _bruecke.Zeige(Kennung);
    }

    /// <inheritdoc/>
    public void SetzeTitel(string titel)
    {
        PruefeThread();
        if (!_geschlossen) _bruecke.SetzeTitel(Kennung, titel ?? "");
    }

    /// <inheritdoc/>
    public WindowState Zustand => _zustand;

    /// <inheritdoc/>
    public void SetzeZustand(WindowState zustand)
    {
        PruefeThread();
        // Values above Fullscreen are ignored, and so is any change that keeps the fullscreen
        // state the same: from Normal, asking for Maximized does nothing here.
        if (_geschlossen || zustand > WindowState.Fullscreen
            || zustand == WindowState.Fullscreen == (_zustand == WindowState.Fullscreen)) return;
        // _zustand is not set here; it changes only when a fullscreen record comes back from the
        // browser.
        _bruecke.SetzeVollbild(Kennung, zustand == WindowState.Fullscreen);
    }

    /// <inheritdoc/>
    public void Takt(double zeit)
    {
        PruefeThread();
        if (_geschlossen || _imTakt) return;
        _imTakt = true;
        // Clearing _geplant lets a frame request made from this point on ask the bridge again.
        _geplant = false;
        ExceptionDispatchInfo? fehler;
        SignalArgs.Betrete();
        try
        {
            // Background-priority dispatcher work runs before records, and its failure is
            // collected so the tick still proceeds.
            try { Dispatcher.Aktuell?.Abarbeiten(DispatcherPrioritaet.Hintergrund); }
            catch (Exception e) { Sammle(e); }
            // The count the bridge reports is clamped to the buffer length so a bad count cannot
            // read past it.
            var anzahl = Math.Clamp(_bruecke.HoleEreignisse(Kennung, _saetze), 0, _saetze.Length);
            // Die Zwischenablage vor den Sätzen setzen, sonst reißt das mitgesendete Einfügen ab
            for (var i = 0; i + 10 <= anzahl; i += 10)
            {
                if (BrowserUebersetzer.ArtVon(_saetze[i]) != BrowserArt.Einfuegen) continue;
                var text = Text(_saetze[i + 2]);
                // The pasted text becomes the local clipboard before any record is handled, so a
                // paste handled in the same batch reads the new text.
                if (text != null) _ablage = Begrenze(text, MaxZwischenablage);
            }
            // Processing stops as soon as a handler closes the surface; later records in the batch
            // are dropped.
            for (var i = 0; i + 10 <= anzahl && !_geschlossen; i += 10)
            {
                try { Verarbeite(_saetze.AsSpan(i, 10)); }
                catch (Exception e) { Sammle(e); }
            }
            // With BarriereSofort an inactive tree is switched on here rather than waiting for the
            // browser's accessibility record.
            if (BarriereSofort && _barriere is { IstAktiv: false } baum) baum.Aktiviere();
            if (_angefordert && !_geschlossen)
            {
                _angefordert = false;
                Rufe(BildTakt, BrowserUebersetzer.Zeitpunkt(zeit));
            }
            try { SpiegleBarriere(); }
            catch (Exception e) { Sammle(e); }
        }
        finally
        {
            _imTakt = false;
            // A frame requested during the tick, including from BildTakt handlers, is scheduled
            // now that _imTakt is clear.
            if (_angefordert && !_geschlossen) Plane();
            fehler = _fehler;
            _fehler = null;
            // The collected exception is handed to SignalArgs before leaving the scope and is then
            // rethrown to the caller of Takt.
            if (fehler != null) SignalArgs.MerkeUnbehandelt(fehler.SourceException);
            SignalArgs.Verlasse();
        }
        fehler?.Throw();
    }

    /// <inheritdoc/>
    public string? LeseText() => _ablage;

    /// <inheritdoc/>
    public bool SchreibeText(ReadOnlySpan<char> text)
    {
        PruefeThread();
        if (_geschlossen) return false;
        // Text longer than MaxZwischenablage characters is cut to that many before it is stored
        // and sent.
        _ablage = text.Length > MaxZwischenablage ? new string(text[..MaxZwischenablage]) : new string(text);
        _bruecke.SchreibeZwischenablage(Kennung, _ablage);
        return true;
    }

    /// <inheritdoc/>
    public void SetzeTexteingabe(TexteingabeZustand zustand)
    {
        PruefeThread();
        if (_geschlossen) return;
        var modus = BrowserUebersetzer.Modus(zustand);
        // A zero mode skips the keyboard kind update, but the caret rectangle is still sent.
        if (modus != 0)
        {
            var art = (BrowserUebersetzer.Eingabemodus(zustand), BrowserUebersetzer.Eingabetaste(zustand));
            if (art != _tastaturArt) { _tastaturArt = art; _bruecke.SetzeTastatur(Kennung, art.Item1, art.Item2); }
        }
        var caret = zustand.Caret;
        _bruecke.SetzeTexteingabe(Kennung, modus, caret.X, caret.Y, caret.Width, caret.Height);
    }

    /// <inheritdoc/>
    public void SetzeCursor(Cursor cursor)
    {
        ArgumentNullException.ThrowIfNull(cursor);
        PruefeThread();
        if (!_geschlossen) _bruecke.SetzeCursor(Kennung, BrowserUebersetzer.CssCursor(cursor));
    }

    /// <summary>
    /// File support needs an open surface and a bridge that reports file access.
    /// </summary>
    private bool KannDateien => !_geschlossen && _bruecke.KannDateien;

    /// <inheritdoc/>
    bool IDateiauswahl.KannOeffnen => KannDateien;

    /// <inheritdoc/>
    bool IDateiauswahl.KannSpeichern => KannDateien;

    /// <inheritdoc/>
    bool IDateiauswahl.KannOrdnerWaehlen => false;

    /// <inheritdoc/>
    public Task<IReadOnlyList<Datei>> OeffneAsync(DateiOeffnenOptionen optionen, CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(optionen);
        PruefeThread();
        // Cancellation and missing file support are reported through the returned task, not by
        // throwing.
        if (abbruch.IsCancellationRequested) return Task.FromCanceled<IReadOnlyList<Datei>>(abbruch);
        if (!KannDateien) return Task.FromResult<IReadOnlyList<Datei>>(Array.Empty<Datei>());
        var geprueft = optionen.Geprueft();
        // Kind 0 asks the bridge for opening, with no suggested name.
        return Waehle(0, BrowserDateiplan.Typen(geprueft.Dateitypen), geprueft.Mehrfach, "", abbruch);
    }

    /// <inheritdoc/>
    public async Task<Datei?> SpeichereAsync(DateiSpeichernOptionen optionen, CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(optionen);
        PruefeThread();
        // In this async method a cancelled token ends the returned task as cancelled rather than
        // throwing to the caller.
        abbruch.ThrowIfCancellationRequested();
        if (!KannDateien) return null;
        var geprueft = optionen.Geprueft();
        // Kind 1 asks for saving with a suggested name; only the first returned file is used.
        var dateien = await Waehle(1, BrowserDateiplan.Typen(geprueft.Dateitypen), false,
            BrowserDateiplan.Vorschlag(geprueft), abbruch).ConfigureAwait(true);
        return dateien.Count > 0 ? dateien[0] : null;
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<Ordner>> WaehleOrdnerAsync(OrdnerOptionen optionen, CancellationToken abbruch = default)
        => abbruch.IsCancellationRequested
            ? Task.FromCanceled<IReadOnlyList<Ordner>>(abbruch)
            : Task.FromResult<IReadOnlyList<Ordner>>(Array.Empty<Ordner>());

    /// <summary>
    /// Registers a file request under a new wrapping number, tells the bridge, and returns a task
    /// that EndeDateien, cancellation or Dispose completes.
    /// </summary>
    private Task<IReadOnlyList<Datei>> Waehle(int art, string typen, bool mehrfach, string vorschlag, CancellationToken abbruch)
    {
        if (_anfragen.Count >= MaxAnfragen)
            foreach (var (alteNummer, alt) in _anfragen)
                if (alt.Ergebnis.Task.IsCompleted) _anfragen.Remove(alteNummer);
        var nummer = _letzteAnfrage = _letzteAnfrage == int.MaxValue ? 1 : _letzteAnfrage + 1;
        var offen = new Dateianfrage(mehrfach);
        _anfragen[nummer] = offen;
        if (abbruch.CanBeCanceled)
        {
            var anmeldung = abbruch.Register(() => offen.Ergebnis.TrySetCanceled(abbruch));
            offen.Ergebnis.Task.ContinueWith(_ => anmeldung.Dispose(), TaskScheduler.Default);
        }
        _bruecke.WaehleDateien(Kennung, nummer, art, typen, mehrfach, vorschlag);
        return offen.Ergebnis.Task;
    }

    /// <summary>
    /// Reads file bytes for a request and index from the given position; a closed surface answers
    /// -1.
    /// </summary>
    internal int HoleDatei(int anfrage, int index, long stelle, Span<byte> ziel)
    {
        PruefeThread();
        return _geschlossen ? -1 : _bruecke.HoleDatei(Kennung, anfrage, index, stelle, ziel);
    }

    internal void SchreibeDatei(int anfrage, int index, ReadOnlySpan<byte> daten)
    {
        PruefeThread();
        // Writing to a closed surface is an error, while reading returns -1 and finishing does
        // nothing.
        if (_geschlossen) throw new IOException("Die Fläche ist geschlossen.");
        _bruecke.SchreibeDatei(Kennung, anfrage, index, daten);
    }

    internal void BeendeDatei(int anfrage, int index, bool schreiben)
    {
        PruefeThread();
        if (!_geschlossen) _bruecke.BeendeDatei(Kennung, anfrage, index, schreiben);
    }

    /// <summary>
    /// Adds one file record to its request, or to a drop collection when the number is at least
    /// AblageBasis and is not an open request; other numbers are ignored.
    /// </summary>
    private void NimmDatei(ReadOnlySpan<double> satz)
    {
        var anfrage = BrowserUebersetzer.Ganz(satz[2], 0, int.MaxValue);
        List<Datei> liste;
        if (_anfragen.TryGetValue(anfrage, out var offen))
        {
            // A single-choice request keeps only its first file, and no list grows beyond
            // MaxDateien.
            if (offen.Dateien.Count >= MaxDateien || !offen.Mehrfach && offen.Dateien.Count > 0) return;
            liste = offen.Dateien;
        }
        else if (anfrage >= AblageBasis) liste = Ablage(anfrage);
        else return;
        if (liste.Count >= MaxDateien) return;
        // Names are cut to 1024 characters, and a missing or empty name becomes "unbenannt".
        var name = Text(satz[7]) is { Length: > 0 } text ? Begrenze(text, 1024) : "unbenannt";
        var laenge = satz[6];
        // The size is kept only when finite, not negative and below 9e18, which stays inside the
        // long range; otherwise it is null.
        long? groesse = double.IsFinite(laenge) && laenge >= 0 && laenge < 9e18 ? (long)laenge : null;
        liste.Add(new Browserdatei(this, anfrage, BrowserUebersetzer.Ganz(satz[3], 0, int.MaxValue), name, groesse, satz[4] != 0));
    }

    /// <summary>
    /// Returns the collection for a drop number, creating it if needed; with four open, the oldest
    /// by arrival is evicted first.
    /// </summary>
    private List<Datei> Ablage(int anfrage)
    {
        if (_ablagen.TryGetValue(anfrage, out var liste)) return liste;
        while (_ablagen.Count >= MaxOffeneAblagen && _ablageFolge.TryDequeue(out var alt)) _ablagen.Remove(alt);
        _ablagen[anfrage] = liste = new List<Datei>();
        _ablageFolge.Enqueue(anfrage);
        return liste;
    }

    /// <summary>
    /// Builds the dropped data from the collected files, the text in slot 6 and the URI list in
    /// slot 7, then raises a drop event with position, allowed effects from slot 9 and modifiers
    /// from slot 8.
    /// </summary>
    private void NimmAblage(ReadOnlySpan<double> satz, long zeit)
    {
        var anfrage = BrowserUebersetzer.Ganz(satz[2], 0, int.MaxValue);
        var daten = new DataObject();
        if (_ablagen.Remove(anfrage, out var dateien)) daten.SetDateien(dateien);
        if (Text(satz[6]) is { } text) daten.SetText(Begrenze(text, MaxZwischenablage));
        if (Text(satz[7]) is { } uriListe)
        {
            var adressen = Ziehformate.LiesUriListe(Begrenze(uriListe, MaxZwischenablage)).Item2;
            if (adressen is { Count: > 0 }) daten.SetAdressen(adressen);
        }
        // The drag has ended, so the next drag-over must send its effect again.
        _ablagewirkung = null;
        Rufe(Eingabe, EingabeEreignis.Ablage(EingabeArt.AblageAbgelegt, BrowserUebersetzer.AblageLage(satz), daten,
            BrowserUebersetzer.AblageErlaubt(satz[9]), BrowserUebersetzer.Umschalttasten(satz[8]), zeit));
    }

    private void EndeDateien(ReadOnlySpan<double> satz)
    {
        if (!_anfragen.Remove(BrowserUebersetzer.Ganz(satz[2], 0, int.MaxValue), out var anfrage)) return;
        // A negative result in slot 3 completes the request with an empty list; otherwise the
        // gathered files are returned.
        anfrage.Ergebnis.TrySetResult(satz[3] < 0 ? new List<Datei>() : anfrage.Dateien);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        PruefeThread();
        if (_geschlossen) return;
        // The flag is set first, so every call made from handlers below becomes a no-op.
        _geschlossen = true;
        _bruecke.Schliesse(Kennung);
        // Open file requests, print jobs and colour picks all finish with their empty result
        // instead of staying pending.
        foreach (var anfrage in _anfragen.Values) anfrage.Ergebnis.TrySetResult(Array.Empty<Datei>());
        _anfragen.Clear();
        foreach (var auftrag in _druckauftraege.Values) auftrag.TrySetResult(false);
        _druckauftraege.Clear();
        _pipette?.TrySetResult(null);
        _pipette = null;
        SignalArgs.Betrete();
        // The close notification is raised inside a SignalArgs scope, and any handler exception is
        // rethrown after that scope ends.
        Melde(FensterAenderungsArt.Geschlossen);
        var fehler = _fehler;
        _fehler = null;
        SignalArgs.Verlasse();
        fehler?.Throw();
    }

    /// <summary>
    /// Asks the bridge for a frame unless the surface is closed; the result tells the caller
    /// whether the surface is still open.
    /// </summary>
    internal bool StosseAn()
    {
        if (_geschlossen) return false;
        Plane();
        return true;
    }

    private void Plane()
    {
        if (_geplant) return;
        _geplant = true;
        _bruecke.FordereBildAn(Kennung);
    }

    /// <summary>
    /// Handles one ten-slot record: ordinary input is translated and raised first, and every other
    /// kind is dispatched by slot 0.
    /// </summary>
    private void Verarbeite(ReadOnlySpan<double> satz)
    {
        if (BrowserUebersetzer.Uebersetze(satz, out var ereignis))
        {
            Rufe(Eingabe, ereignis);
            if (ereignis.Art is EingabeArt.AblageDarueber or EingabeArt.AblageVerlassen) MeldeAblagewirkung(ereignis);
            return;
        }
        var art = BrowserUebersetzer.ArtVon(satz[0]);
        var zeit = BrowserUebersetzer.Zeitpunkt(satz[1]);
        switch (art)
        {
            case BrowserArt.Text:
            {
                if (Text(satz[2]) is { } text)
                    foreach (var zeichen in Begrenze(text, MaxText).EnumerateRunes())
                        if (zeichen.Value >= 32 && zeichen.Value != 127)
                            Rufe(Eingabe, EingabeEreignis.Text(zeichen, ModifierKeys.None, zeit));
                break;
            }
            case BrowserArt.KompositionBeginn:
                Rufe(Eingabe, EingabeEreignis.Komposition(EingabeArt.KompositionBeginn, "", 0, zeit));
                break;
            case BrowserArt.KompositionAenderung:
                Rufe(Eingabe, EingabeEreignis.Komposition(EingabeArt.KompositionAenderung, Text(satz[2]),
                    BrowserUebersetzer.Ganz(satz[3], -1, MaxText), zeit));
                break;
            case BrowserArt.KompositionEnde:
                Rufe(Eingabe, EingabeEreignis.Komposition(EingabeArt.KompositionEnde, Text(satz[2]), -1, zeit));
                break;
            case BrowserArt.Groesse:
            {
                // The scale is capped at MaxSkalierung, and the pixel area is then limited to
                // MaxFlaechePixel for that scale.
                var skalierung = Math.Min(BrowserUebersetzer.Skalierung(satz[3]), MaxSkalierung);
                var flaeche = BrowserUebersetzer.BegrenzeFlaeche(
                    BrowserUebersetzer.Groesse(satz[6], satz[7]), skalierung, MaxFlaechePixel);
                if (skalierung != Skalierung)
                {
                    Skalierung = skalierung;
                    Melde(FensterAenderungsArt.Skalierung);
                }
                if (flaeche == Groesse) break;
                // Insets are read before the size changes because they are clamped to the size and
                // can change with it.
                var einzuege = Einzuege;
                Groesse = flaeche;
                Melde(FensterAenderungsArt.Groesse);
                // Einzüge hängen von der Größe ab.
                if (Einzuege != einzuege) Melde(FensterAenderungsArt.Einzuege);
                break;
            }
            case BrowserArt.Einzuege:
            {
                var alt = Einzuege;
                // The safe area uses four record slots, while the on-screen keyboard only takes
                // the bottom edge from slot 4.
                _sicher = new Thickness(satz[7], satz[2], satz[3], satz[6]);
                _tastatur = new Thickness(0, 0, 0, satz[4]);
                if (Einzuege != alt) Melde(FensterAenderungsArt.Einzuege);
                break;
            }
            case BrowserArt.Sichtbarkeit:
                Melde(satz[2] == 0 ? FensterAenderungsArt.Verborgen : FensterAenderungsArt.Sichtbar);
                break;
            case BrowserArt.Vollbild:
            {
                // Only a value of exactly 1 means fullscreen; any other value counts as normal.
                var zustand = satz[2] == 1 ? WindowState.Fullscreen : WindowState.Normal;
                if (zustand == _zustand) break;
                _zustand = zustand;
                Melde(zustand == WindowState.Fullscreen ? FensterAenderungsArt.VollbildEin : FensterAenderungsArt.VollbildAus);
                break;
            }
            case BrowserArt.Fokus:
                Melde(FensterAenderungsArt.Fokus);
                break;
            case BrowserArt.Unfokus:
                Melde(FensterAenderungsArt.Unfokus);
                break;
            case BrowserArt.Barriere:
                // The browser's first accessibility request switches the tree on and asks for a
                // frame so it gets mirrored.
                if (_barriere is { IstAktiv: false } b)
                {
                    b.Aktiviere();
                    FordereBildAn();
                }
                break;
            case BrowserArt.BarriereAktion:
                // The node is looked up by the number in slot 2, and only nodes for which
                // BrowserBarriere.Klick yields an action are acted on.
                if (_barriere?.Stand?.Knoten(BrowserUebersetzer.Ganz(satz[2], 0, int.MaxValue)) is { } knoten
                    && BrowserBarriere.Klick(knoten) is { } aktion) _barriere.FuehreAus(knoten.Id, aktion);
                break;
            case BrowserArt.BarriereFokus:
                _barriere?.FuehreAus(BrowserUebersetzer.Ganz(satz[2], 0, int.MaxValue), BarriereAktion.Fokussiere);
                break;
            case BrowserArt.Datei:
                NimmDatei(satz);
                break;
            case BrowserArt.AblageAbgelegt:
                NimmAblage(satz, zeit);
                break;
            case BrowserArt.DateienEnde:
                EndeDateien(satz);
                break;
            case BrowserArt.Farbe:
                NimmFarbe(satz);
                break;
            case BrowserArt.Gedruckt:
                // Only a known job is finished, with true when slot 3 equals 1; unknown numbers
                // are ignored.
                if (!_druckauftraege.Remove(BrowserUebersetzer.Ganz(satz[2], 0, int.MaxValue), out var fortgang)) break;
                fortgang.TrySetResult(satz[3] == 1);
                break;
            case BrowserArt.Darstellung:
            {
                var kompakt = satz[2] == 1;
                var vordergrund = satz[3] == 1;
                var bewegung = satz[7] == 1;
                var akzent = Text(satz[6]);
                Rufe(DarstellungGemeldet, kompakt, vordergrund, akzent, bewegung);
                break;
            }
        }
    }

    private void Melde(FensterAenderungsArt art) => Rufe(Geaendert, new FensterAenderung(art, Groesse, Skalierung));

    /// <summary>
    /// Sends the changes of the active tree to the browser; if part is left over, another frame is
    /// requested so the rest goes out on a later tick.
    /// </summary>
    private void SpiegleBarriere()
    {
        if (_geschlossen) return;
        if (_barriere is not { IstAktiv: true } b)
        {
            LeereSpiegel();
            return;
        }
        if (_spiegel.Satz(b.Stand) is { } satz) _bruecke.Barriere(Kennung, satz);
        if (_spiegel.Rest) FordereBildAn();
    }

    private void LeereSpiegel()
    {
        // The clear message is sent only when Vergiss reports that something had been mirrored.
        if (_spiegel.Vergiss() && !_geschlossen) _bruecke.Barriere(Kennung, "L\n");
    }

    private void PruefeThread()
    {
        if (Environment.CurrentManagedThreadId != _thread)
            throw new InvalidOperationException("Eine Fläche gehört dem Thread, der sie erzeugt hat.");
    }

    /// <summary>Sammelt eine Ausnahme, die aus dem Takt in die Umgebung weiterlaufen müsste.</summary>
    private void Sammle(Exception e)
    {
        // Only the first exception that MeldeEinmal does not take is kept for rethrowing.
        if (!SignalArgs.MeldeEinmal(e) && _fehler == null) _fehler = ExceptionDispatchInfo.Capture(e);
    }

    private void Rufe(Action<bool, bool, string?, bool>? ereignis, bool dunkel, bool kontrast, string? akzent, bool bewegung)
    {
        if (ereignis == null) return;
        // Each subscriber is called on its own, so one that throws does not stop the rest.
        foreach (var aufruf in Delegate.EnumerateInvocationList(ereignis))
        {
            try { aufruf(dunkel, kontrast, akzent, bewegung); }
            catch (Exception e) { Sammle(e); }
        }
    }

    private void Rufe<T>(Action<T>? ereignis, T wert)
    {
        if (ereignis == null) return;
        foreach (var aufruf in Delegate.EnumerateInvocationList(ereignis))
        {
            try { aufruf(wert); }
            catch (Exception e) { Sammle(e); }
        }
    }

    /// <summary>Der Text eines Satzplatzes, sofern der Gesprächspartner einen beigefügt hat.</summary>
    private string? Text(double index)
    {
        // A negative number in the slot means no text was attached.
        var nummer = BrowserUebersetzer.Ganz(index, -1, int.MaxValue);
        return nummer < 0 ? null : _bruecke.HoleText(Kennung, nummer);
    }

    private static string Begrenze(string text, int max)
        => text.Length <= max ? text : text[..(char.IsHighSurrogate(text[max - 1]) ? max - 1 : max)];

    /// <summary>
    /// One open file choice: whether several files are allowed, the files gathered so far, and the
    /// task completed when the choice ends.
    /// </summary>
    private sealed class Dateianfrage
    {
        public Dateianfrage(bool mehrfach) => Mehrfach = mehrfach;

        public bool Mehrfach { get; }

        public List<Datei> Dateien { get; } = new();

        public TaskCompletionSource<IReadOnlyList<Datei>> Ergebnis { get; }
            = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
