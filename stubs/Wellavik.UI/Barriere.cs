// Stand-in for the Wellavik.UI framework core: holds only what the browser host and its example call.

using Wellavik.UI.Automation;
using Wellavik.UI.Controls;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Die Muster, die ein Knoten der Barriere anbietet.</summary>
[Flags]
public enum BarriereMuster
{
	Aufrufbar = 1,
	Umschaltbar = 2,
	Gewaehlt = 4,
	Klappbar = 8,
	Wert = 16,
	WerteBereich = 32
}

/// <summary>Was ein Hilfsmittel an einem Knoten auslösen kann.</summary>
public enum BarriereAktion { Aufrufen, Umschalten, Wahlen, Klappen, Ausklappen, Fokussiere }

/// <summary>Die Art eines Ereignisses der Barriere.</summary>
public enum BarriereEreignisArt { FokusVerlor, Angesagt }

/// <summary>Ein Ereignis der Barriere: ein Fokusverlust oder eine Ansage.</summary>
public readonly record struct BarriereEreignis(BarriereEreignisArt Art, int Id, string? Text, AutomationLiveSetting Dringlichkeit);

/// <summary>Der Bereich eines Werts.</summary>
public readonly record struct BarriereBereich(double Minimum, double Maximum, double Wert);

/// <summary>Meldet Ereignisse eines Barrierebaums.</summary>
public delegate void BarriereEreignisse(Barrierebaum baum, ReadOnlySpan<BarriereEreignis> ereignisse);

/// <summary>Ein Knoten der Barriere, wie ihn ein Hilfsmittel sieht. <c>Zeile</c> und <c>Spalte</c>
/// einer Zelle zählen ab 0, -1 heißt keine.</summary>
public sealed class BarriereKnoten
{
	public int Id { get; init; }
	public int[] Kinder { get; init; } = [];
	public AutomationRolle Rolle { get; init; }
	public string Name { get; init; } = "";
	public string Hilfetext { get; init; } = "";
	public string Wert { get; init; } = "";
	public bool Kennwort { get; init; }
	public BarriereMuster Muster { get; init; }
	public BarriereBereich Bereich { get; init; }
	public int Ebene { get; init; }
	public int PositionImSatz { get; init; }
	public int SatzGroesse { get; init; }
	public AutomationLiveSetting Live { get; init; }
	public Rect Rechteck { get; init; }
	public int ZeilenAnzahl { get; init; }
	public int SpaltenAnzahl { get; init; }
	public int Zeile { get; init; } = -1;
	public int Spalte { get; init; } = -1;
	public bool Meldung { get; init; }
	public AutomationZustand Zustand { get; init; }
	public ToggleState Umschaltzustand { get; init; }
	public ExpandCollapseState Klappzustand { get; init; }
	public bool WertNurLesen { get; init; }
	public bool Mehrfachauswahl { get; init; }
	public AutomationOrientation TeilerAusrichtung { get; init; }
}

/// <summary>Ein unveränderlicher Stand des Barrierebaums.</summary>
public sealed class BarriereStand
{
	private readonly Dictionary<int, BarriereKnoten> _knoten = [];
	private readonly Dictionary<int, int> _eltern = [];

	/// <summary>Legt den Stand aus Wurzel und übrigen Knoten an; die Eltern folgen aus den Kindern.</summary>
	public BarriereStand(long version, BarriereKnoten wurzel, IEnumerable<BarriereKnoten> knoten)
	{
		ArgumentNullException.ThrowIfNull(wurzel);
		ArgumentNullException.ThrowIfNull(knoten);
		Version = version;
		Wurzel = wurzel;
		_knoten[wurzel.Id] = wurzel;
		foreach (var k in knoten)
			if (k is not null) _knoten[k.Id] = k;
		foreach (var k in _knoten.Values)
			foreach (var kind in k.Kinder)
				if (kind != k.Id) _eltern.TryAdd(kind, k.Id);
	}

	public long Version { get; }
	public BarriereKnoten Wurzel { get; }

	/// <summary>Der Knoten mit dieser Kennung, die Wurzel eingeschlossen.</summary>
	public BarriereKnoten? Knoten(int id) => _knoten.GetValueOrDefault(id);

	internal BarriereKnoten? Eltern(BarriereKnoten k) =>
		_eltern.TryGetValue(k.Id, out var eltern) ? Knoten(eltern) : null;

	internal int Anzahl => _knoten.Count;
}

/// <summary>Die Rechnungen an Tabellen der Barriere.</summary>
public static class BarriereTabelle
{
	/// <summary>Addiert, ohne überzulaufen: das Ergebnis bleibt in den Grenzen von int.</summary>
	public static int Addiere(int a, int b) => (int)Math.Clamp((long)a + b, int.MinValue, int.MaxValue);

	/// <summary>Die nächste Tabelle über dem Knoten oder er selbst; null, wenn keine.</summary>
	public static BarriereKnoten? TabelleVon(BarriereStand stand, BarriereKnoten knoten)
	{
		ArgumentNullException.ThrowIfNull(stand);
		ArgumentNullException.ThrowIfNull(knoten);
		// Mehr Schritte als Knoten hieße ein Kreis.
		for (var (k, schritte) = (knoten, 0); k is not null && schritte <= stand.Anzahl; k = stand.Eltern(k), schritte++)
			if (k.Rolle == AutomationRolle.Table) return k;
		return null;
	}

	/// <summary>Ob unter den Nachkommen der Tabelle ein Spaltenkopf steht.</summary>
	public static bool HatKoepfe(BarriereStand stand, BarriereKnoten tabelle)
	{
		ArgumentNullException.ThrowIfNull(stand);
		ArgumentNullException.ThrowIfNull(tabelle);
		var gesehen = new HashSet<int> { tabelle.Id };
		var offen = new Stack<int>(tabelle.Kinder);
		while (offen.TryPop(out var id))
		{
			if (!gesehen.Add(id) || stand.Knoten(id) is not { } k) continue;
			if (k.Rolle == AutomationRolle.ColumnHeaderCell) return true;
			foreach (var kind in k.Kinder) offen.Push(kind);
		}
		return false;
	}
}

/// <summary>Der Baum der Barriere eines Fensters: sein Stand, seine Ereignisse und die
/// Aktionen, die Hilfsmittel auslösen.</summary>
public sealed class Barrierebaum
{
	/// <summary>Meldet Fokusverluste und Ansagen, solange der Baum aktiv ist.</summary>
	public event BarriereEreignisse? Ereignisse;

	/// <summary>Meldet eine Aktion eines Hilfsmittels an einem Knoten.</summary>
	public event Action<int, BarriereAktion>? Ausgefuehrt;

	public bool IstAktiv { get; private set; }

	public BarriereStand Stand { get; private set; } = new(0, new BarriereKnoten(), []);

	/// <summary>Schaltet den Baum ein.</summary>
	public void Aktiviere() => IstAktiv = true;

	/// <summary>Setzt einen neuen Stand.</summary>
	public void Setze(BarriereStand stand) => Stand = stand ?? throw new ArgumentNullException(nameof(stand));

	/// <summary>Meldet Ereignisse, sofern der Baum aktiv ist.</summary>
	public void Melde(params BarriereEreignis[] ereignisse)
	{
		if (IstAktiv) Ereignisse?.Invoke(this, ereignisse);
	}

	/// <summary>Löst eine Aktion an einem Knoten aus.</summary>
	public void FuehreAus(int id, BarriereAktion aktion) => Ausgefuehrt?.Invoke(id, aktion);
}
