using System.Diagnostics.CodeAnalysis;
using Wellavik.UI.Controls;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;
using BasisFarbe = Wellavik.UI.Media.Color;
using Dispatcher = Wellavik.UI.Threading.Dispatcher;

namespace Wellavik.UI.Hosts.Browser;

/// <summary>Der Host im Browser, einer je DOM-Element, mit höchstens
/// <see cref="MaxFenster"/> Flächen. Er öffnet sie über die Brücke und hängt
/// seinen Aufwecker an den <see cref="Dispatcher"/>.</summary>
public sealed class BrowserHost : IWellavikHost, IFensterHost
{
    /// <summary>Die höchstens mögliche Zahl Flächen je Host; die Brücke zählt
    /// ihre Kennungen in Schritten davon.</summary>
    public const int MaxFenster = 64;

    /// <summary>Die Decke der Fläche, Breite mal Höhe in Pixeln, die jedes
    /// Fenster dieses Hosts beim Anlegen übernimmt.</summary>
    internal double MaxFlaechePixel { get; set; } = 33_177_600d;

    /// <summary>Die Zahl Flächen, die zugleich offen sein dürfen.</summary>
    internal int MaxOffen { get; set; } = MaxFenster;

    /// <summary>Die höchste Skalierung, die jedes Fenster dieses Hosts beim
    /// Anlegen übernimmt.</summary>
    internal double MaxSkalierung { get; set; } = 8d;

    /// <summary>Der Akzent vor der ersten Meldung des Browsers; später
    /// überschreibt die Meldung aus dem Element ihn.</summary>
    private static readonly BasisFarbe StandardAkzent = BasisFarbe.FromRgb(0, 120, 212);

    private readonly IBrowserBruecke _bruecke;
    private readonly BrowserFenster?[] _fenster = new BrowserFenster?[MaxFenster];

    /// <summary>Die Darstellung, die der Instanz gilt; mehrere Hosts dürfen je
    /// Prozess sein und jeder führt die seine.</summary>
    private SystemDarstellung _darstellung;

    private int _offen;
    /// <summary>
    /// The creating thread is recorded once; ErzeugeBrowserFenster throws and WeckeFenster does
    /// nothing on any other thread.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private Action? _weckeFenster;

    public BrowserHost(IBrowserBruecke bruecke, string element, string systemschrift = "")
    {
        ArgumentNullException.ThrowIfNull(bruecke);
        ArgumentException.ThrowIfNullOrEmpty(element);
        _bruecke = bruecke;
        Element = element;
        Systemschrift = systemschrift ?? "";
        // Until the browser first reports, the appearance is light, without contrast and without
        // reduced motion, using the default accent.
        _darstellung = new(StandardAkzent, false, false, Systemschrift, null, false);
    }

    /// <summary>Gerufen, wenn die letzte offene Fläche des Hosts geschlossen
    /// ist.</summary>
    internal Action? AlleGeschlossen { get; set; }

    /// <summary>Das DOM-Element, in dem die Flächen liegen.</summary>
    public string Element { get; }

    /// <summary>Wird an jede neue Fläche weitergegeben.</summary>
    public bool BarriereSofort { get; set; }

    /// <summary>Die Systemschrift, die in die Darstellung eingeht.</summary>
    public string Systemschrift { get; }

    /// <summary>Meldet eine geänderte Darstellung, sobald eine Fläche des Hosts
    /// eine neue aus dem Browser erhält.</summary>
    public event Action<SystemDarstellung>? SystemDarstellungGeaendert;

    /// <inheritdoc />
    public IHostWindow ErzeugeFenster(FensterOptionen optionen) => ErzeugeBrowserFenster(optionen);

    /// <summary>Wie <see cref="ErzeugeFenster"/>, aber mit der konkreten Klasse.</summary>
    public BrowserFenster ErzeugeBrowserFenster(FensterOptionen optionen)
    {
        // Was sich aus einem Callback des Dispatchers heraus anmeldet, tut das im
        // Aufrufer des Prozesses; ein Eintritt aus einem anderen Thread bliebe bis
        // zum nächsten Takt des alten stehen.
        if (Environment.CurrentManagedThreadId != _thread)
        {
            throw new InvalidOperationException("Ein Host gehört dem Thread, der ihn erzeugt hat.");
        }

        ArgumentNullException.ThrowIfNull(optionen);
        // Two separate limits: MaxOffen can be set lower than the 64 slots; the slot search below
        // still runs in case every slot is occupied.
        if (_offen >= MaxOffen)
        {
            throw new InvalidOperationException($"Höchstens {MaxOffen} offene Flächen je Host.");
        }

        // The lowest free id is reused, so ids stay within 0 to 63 and the bridge's page-wide id
        // (slot number times 64 plus id) never reaches into the next host's range.
        var kennung = Array.IndexOf(_fenster, null);
        if (kennung < 0)
        {
            throw new InvalidOperationException($"Höchstens {MaxFenster} Flächen je Host.");
        }

        var fenster = new BrowserFenster(kennung, _bruecke, optionen.BegrenzteGroesse)
        {
            MaxFlaechePixel = MaxFlaechePixel,
            MaxSkalierung = MaxSkalierung,
            BarriereSofort = BarriereSofort
        };
        // Eine Brücke, die noch etwas an dieser Kennung gewärtigt, stellt die
        // Fläche zurück, ehe sie wieder ausgegeben wird.
        _bruecke.Oeffne(kennung, Element);
        // The slot and the counter are set only after Oeffne returns, so an exception from the
        // bridge leaves the id free and the count unchanged.
        _fenster[kennung] = fenster;
        _offen++;
        VerbindeDispatcher();
        fenster.DarstellungGemeldet += BeiDarstellung;
        fenster.Geaendert += a =>
        {
            // The handler stays attached after the slot is freed, so it only acts when this very
            // window still holds the slot; a later window reusing the same id is left untouched,
            // and a second Geschlossen is ignored.
            if (a.Art != FensterAenderungsArt.Geschlossen || !ReferenceEquals(_fenster[kennung], fenster))
            {
                return;
            }

            _fenster[kennung] = null;
            // Only the step from one open surface down to none fires AlleGeschlossen; because this
            // handler never runs twice for the same slot, _offen never drops below zero.
            if (--_offen == 0)
            {
                AlleGeschlossen?.Invoke();
            }
        };
        if (!string.IsNullOrEmpty(optionen.Titel))
        {
            fenster.SetzeTitel(optionen.Titel);
        }

        return fenster;
    }

    /// <summary>Die Fläche mit dieser Kennung, falls offen.</summary>
    public BrowserFenster? Fenster(int kennung) =>
        (uint)kennung < MaxFenster ? _fenster[kennung] : null;

    /// <inheritdoc />
    public SystemDarstellung LeseSystemDarstellung() => _darstellung;

    /// <summary>Ruft den Anfang der Anwendung und verbindet danach den
    /// Dispatcher.</summary>
    public void Starte(Action anwendungsStart)
    {
        ArgumentNullException.ThrowIfNull(anwendungsStart);
        anwendungsStart();
        // Erzeugt die Anwendung erst hier ihren Dispatcher, ist der Aufwecker noch
        // nicht angelegt; er gehört nun an den der Anwendung.
        VerbindeDispatcher();
    }

    /// <summary>Hängt den Aufwecker der Fensterflächen an den Dispatcher des
    /// aufrufenden Fadens, ohne ihn je abzunehmen.</summary>
    private void VerbindeDispatcher()
    {
        var dispatcher = Dispatcher.Aktuell;
        // The same delegate instance is handed on every call, so reconnecting after Starte passes
        // the dispatcher the identical waker rather than a new one.
        dispatcher?.SetzeAufwecker(_weckeFenster ??= WeckeFenster);
    }

    /// <summary>Der Aufwecker an den Dispatcher; aus einem fremden Faden bleibt
    /// er ohne Wirkung, sonst stößt er die erste Fläche an, die es annimmt.</summary>
    private void WeckeFenster()
    {
        if (Environment.CurrentManagedThreadId != _thread)
        {
            return;
        }

        // At most one surface is nudged per wake, the first in id order whose StosseAn returns
        // true; the rest wait for the next wake.
        foreach (var fenster in _fenster)
        {
            if (fenster is not null && fenster.StosseAn())
            {
                return;
            }
        }
    }

    /// <summary>Verbindet Helligkeit, Kontrast, Akzent und reduzierte Bewegung
    /// aus der Meldung des Browsers zu einer neuen Darstellung und meldet sie,
    /// falls sie sich geändert hat.</summary>
    private void BeiDarstellung(bool dunkel, bool kontrast, string akzentCss, bool bewegungReduziert)
    {
        // An unreadable accent string keeps the previous accent, while the other three values
        // always come from the new report.
        var akzent = BrowserUebersetzer.LeseFarbe(akzentCss, out var farbe) ? farbe : _darstellung.Akzent;
        var neu = new SystemDarstellung(akzent, dunkel, kontrast, Systemschrift, null, bewegungReduziert);
        // Nothing is raised when the report matches the current appearance, so repeated identical
        // reports from several surfaces produce no events.
        if (neu == _darstellung)
        {
            return;
        }

        _darstellung = neu;
        Ausnahmefalle.Rufe(SystemDarstellungGeaendert, neu);
    }
}
