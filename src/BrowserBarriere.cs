using System.Globalization;
using System.Text;
using Wellavik.UI.Automation;
using Wellavik.UI.Controls;
using Wellavik.UI.Hosts;
using Wellavik.UI.Hosts.Barriere;
using BA = Wellavik.UI.Hosts.Barriere.BarriereAktion;

namespace Wellavik.UI.Hosts.Browser;

/// <summary>
/// Schreibt den Baum der Barriere als Satz aus Zeilen, die die Browserseite
/// in ihren Spiegel übernimmt. Gesendet wird nur, was sich seit dem letzten
/// Satz geändert hat, dazu Fokusverluste und Ansagen.
/// </summary>
internal sealed class BrowserBarriere
{
	/// <summary>Die Bits im Zustandsfeld einer Zeile.</summary>
	public const int Aktiv = 1, Fokussierbar = 2, Gewaehlt = 4, Angekreuzt = 8, Gemischt = 16, Aufgeklappt = 32,
		Klappbar = 64, NurLesen = 128, Mehrzeilig = 256, Mehrfach = 512, Popup = 1024, Kennwort = 2048,
		Umschalter = 4096, Bereich = 8192, Senkrecht = 16384, Dialogklappe = 32768, Editierbar = 65536;
	/// <summary>Obergrenze eines Satzes.</summary>
	internal const int MaxSatz = 8 * 1024 * 1024;
	private const int MaxText = 4096, MaxWert = 64 * 1024;
	public const string Leeren = "L\n";
	private readonly Dictionary<int, (ulong Hash, int Eltern)> _gesendet = [];
	/// <summary>Der zuletzt gebundene Stand — der Kopfversatz liest ihn, er fließt nicht als Argument mit.</summary>
	private BarriereStand? _stand;
	private readonly List<string> _nachher = [];
	private string _wurzelRolle = "", _wurzelName = "", _wurzelBeschreibung = "";
	private StringBuilder _satz = new(), _knoten = new();
	private readonly StringBuilder _zeile = new();
	private readonly HashSet<int> _gesehen = [];
	private readonly Dictionary<int, int> _kopfversatz = [];
	private long _version = -1;
	/// <summary>
	/// Die Schwelle der Ausbreitung je Satz: sobald der Satz so groß
	/// wird, bleibt jeder weitere Knoten liegen und wird mit dem nächsten
	/// verlangten Satz nachgereicht.
	/// </summary>
	internal int Grenze { get; set; } = MaxSatz;

	/// <summary>Hielt der letzte Satz an der Grenze an, so dass ein Rest noch aussteht?</summary>
	public bool Rest { get; private set; }

	/// <summary>Hält die Seite schon Knoten aus einem gesendeten Satz?</summary>
	public bool HatGesendet => _gesendet.Count > 0;

	/// <summary>
	/// Merkt sich aus den Ereignissen den Fokusverlust und die Ansagen; sie
	/// gehen mit dem nächsten Satz hinter der Barriere zur Seite.
	/// </summary>
	public void Nimm(ReadOnlySpan<BarriereEreignis> ereignisse)
	{
		foreach (var e in ereignisse)
		{
			if (e.Art == BarriereEreignisArt.FokusVerlor) _nachher.Add("F\t" + Zahl(e.Id));
			else if (e.Art == BarriereEreignisArt.Angesagt && e.Text is [_, ..] t)
				_nachher.Add("A\t" + (e.Dringlichkeit == AutomationLiveSetting.Assertive ? "2" : "1") + "\t" + Sauber(t, MaxText));
		}
	}

	/// <summary>
	/// Der neue Stand, oder null — gleiche Version, keine Ansage.
	/// </summary>
	public string? Satz(BarriereStand stand)
	{
		if (stand is null || stand.Version == _version && _nachher.Count == 0 && !Rest)
			return null;
		_satz.Clear();
		_knoten.Clear();
		_kopfversatz.Clear();
		_stand = stand;
		if (stand.Version != _version || Rest)
		{
			// Eine Version, deren Ausbreitung an der Grenze hielt, wird mit
			// diesem Satz weitergereicht.
			Rest = false;
			_gesehen.Clear();
			var wurzel = stand.Wurzel;
			SendeWurzel(wurzel);
			for (var i = 0; i < wurzel.Kinder.Length; i++) Sende(stand, wurzel.Kinder[i], 0, i, 0);
			// Was die Seite schon hat, im Baum der Barriere aber nicht mehr
			// steht, wird entfernt.
			List<int>? weg = null;
			foreach (var k in _gesendet.Keys)
				if (!_gesehen.Contains(k)) (weg ??= []).Add(k);
			if (weg is not null)
				foreach (var k in weg) { _gesendet.Remove(k); _satz.Append("E\t").Append(Zahl(k)).Append('\n'); }
			// Erst eine ganz gesendete Version gilt als angekommen.
			if (!Rest) _version = stand.Version;
		}
		// Die Knoten stehen hinter der Wurzel und den Entfernungen.
		_satz.Append(_knoten);
		// Seitliche Rückmeldungen liegen nach der Barriere, die sie meinen.
		if (!Rest) { foreach (var n in _nachher) _satz.Append(n).Append('\n'); _nachher.Clear(); }
		var ausgabe = _satz.Length == 0 ? null : _satz.ToString();
		// Nach einem sehr großen Satz werden die Puffer neu angelegt, sonst
		// hielten sie die Spitzenlast für immer.
		if (_satz.Capacity > 1024 * 1024) { _satz = new(); _knoten = new(); }
		return ausgabe;
	}

	/// <summary>Vergisst alles Gesendete und meldet, ob die Seite etwas gehalten hat.</summary>
	public bool Vergiss()
	{
		var gesehen = _gesendet.Count > 0 || _wurzelRolle.Length > 0;
		_gesendet.Clear();
		_wurzelRolle = ""; _wurzelName = ""; _wurzelBeschreibung = "";
		_nachher.Clear();
		_version = -1; Rest = false;
		return gesehen;
	}

	private void Sende(BarriereStand stand, int id, int eltern, int stelle, int tiefe)
	{
		if (tiefe >= 256 || stand.Knoten(id) is not { } k) return;
		_gesehen.Add(id);
		if (!Rest)
		{
			Schreibe(k, eltern, stelle);
			var h = Hash(_zeile);
			// Hat der Knoten die Eltern gewechselt, gelten seine Nachkommen als ungesendet.
			if (_gesendet.TryGetValue(id, out var o) && o.Eltern != eltern) VerwirfNachkommen(stand, k, tiefe);
			if (!_gesendet.TryGetValue(id, out o) || o.Hash != h)
			{
				// An der Grenze des Satzes bleibt der Rest für den nächsten Satz liegen.
				if (_knoten.Length >= Grenze) Rest = true;
				else
				{
					_gesendet[id] = (h, eltern);
					_knoten.Append(_zeile).Append('\n');
				}
			}
		}
		for (var i = 0; i < k.Kinder.Length; i++) Sende(stand, k.Kinder[i], id, i, tiefe + 1);
	}

	private void VerwirfNachkommen(BarriereStand stand, BarriereKnoten k, int tiefe)
	{
		if (tiefe >= 256) return;
		for (var i = 0; i < k.Kinder.Length; i++)
		{
			_gesendet.Remove(k.Kinder[i]);
			if (stand.Knoten(k.Kinder[i]) is { } kind) VerwirfNachkommen(stand, kind, tiefe + 1);
		}
	}

	private static ulong Hash(StringBuilder z)
	{
		var h = 14695981039346656037UL;
		foreach (var stueck in z.GetChunks())
			foreach (var ch in stueck.Span) h = (h ^ ch) * 1099511628211UL;
		return h ^ (ulong)z.Length;
	}

	private void SendeWurzel(BarriereKnoten wurzel)
	{
		var rolle = wurzel.Rolle == AutomationRolle.Dialog ? Rolle(wurzel) : "";
		var name = rolle.Length > 0 ? wurzel.Name : "";
		var text = rolle.Length > 0 ? wurzel.Hilfetext : "";
		if (rolle == _wurzelRolle && name == _wurzelName && text == _wurzelBeschreibung) return;
		_satz.Append("W\t").Append(rolle).Append('\t'); Sauber(_satz, name, MaxText);
		_satz.Append('\t'); Sauber(_satz, text, MaxText); _satz.Append('\n');
		(_wurzelRolle, _wurzelName, _wurzelBeschreibung) = (rolle, name, text);
	}

	/// <summary>Die Zeile eines einzelnen Knotens, wie sie im Satz stünde.</summary>
	internal string Zeile(BarriereKnoten k, int eltern, int stelle, BarriereStand? stand = null)
	{
		_kopfversatz.Clear();
		_stand = stand;
		Schreibe(k, eltern, stelle);
		return _zeile.ToString();
	}

	private void Schreibe(BarriereKnoten k, int eltern, int stelle)
	{
		var z = _zeile.Clear();
		z.Append("K\t").Append(Zahl(k.Id)).Append('\t').Append(Zahl(eltern)).Append('\t').Append(Zahl(stelle)).Append('\t').Append(Rolle(k)).Append('\t');
		Sauber(z, k.Name, MaxText); z.Append('\t'); Sauber(z, k.Hilfetext, MaxText);
		z.Append('\t').Append(Zahl(Bits(k))).Append('\t');
		if (!k.Kennwort && k.Rolle is AutomationRolle.Edit or AutomationRolle.ComboBox or AutomationRolle.RangeBar or AutomationRolle.DropDown or AutomationRolle.SearchBox ||
		    (k.Rolle == AutomationRolle.Slider && k.Muster.HasFlag(BarriereMuster.Wert))) Sauber(z, k.Wert, MaxWert);
		z.Append('\t').Append(Komma(k.Bereich.Minimum)).Append('\t').Append(Komma(k.Bereich.Maximum)).Append('\t').Append(Komma(k.Bereich.Wert))
			.Append('\t').Append(Zahl(k.Ebene)).Append('\t').Append(Zahl(k.PositionImSatz)).Append('\t').Append(Zahl(k.SatzGroesse)).Append('\t').Append(Zahl((int)k.Live))
			.Append('\t').Append(Komma(k.Rechteck.X)).Append('\t').Append(Komma(k.Rechteck.Y)).Append('\t').Append(Komma(k.Rechteck.Width)).Append('\t').Append(Komma(k.Rechteck.Height));
		// Tabellen melden Zeilen und Spalten, Köpfe, Zeilen und Zellen ihre
		// Stelle — jeweils um eine Kopfzeile versetzt, wenn die Tabelle eine hat.
		var (zeilen, spalten, posInSet, setSize) = Tabellenwerte(k);
		z.Append('\t').Append(Zahl(zeilen)).Append('\t').Append(Zahl(spalten)).Append('\t').Append(Zahl(posInSet)).Append('\t').Append(Zahl(setSize));
		z.Append('\t');
		if (k.Rolle == AutomationRolle.Expander) Sauber(z, Standardtexte.Text(Standardtext.TabelleErsatz), MaxText);
	}

	private (int Zeilen, int Spalten, int PosInSet, int SetSize) Tabellenwerte(BarriereKnoten k) => k.Rolle switch
	{
		AutomationRolle.Table => (BarriereTabelle.Addiere(k.ZeilenAnzahl, Kopfversatz(k)), k.SpaltenAnzahl, 0, 0),
		AutomationRolle.ColumnHeaderCell => (0, 0, 1, k.PositionImSatz),
		AutomationRolle.Row => (0, 0, k.PositionImSatz > 0 ? BarriereTabelle.Addiere(k.PositionImSatz, Kopfversatz(k)) : 0, 0),
		AutomationRolle.Cell => (0, 0, k.Zeile >= 0 ? BarriereTabelle.Addiere(BarriereTabelle.Addiere(k.Zeile, 1), Kopfversatz(k)) : 0, k.Spalte >= 0 ? k.Spalte + 1 : 0),
		_ => (0, 0, 0, 0),
	};

	private int Kopfversatz(BarriereKnoten k)
	{
		if (_stand is null || BarriereTabelle.TabelleVon(_stand, k) is not { } t) return 0;
		return _kopfversatz.TryGetValue(t.Id, out var soeben) ? soeben
			: _kopfversatz[t.Id] = BarriereTabelle.HatKoepfe(_stand, t) ? 1 : 0;
	}

	// Plattformeigene Zuordnung der Rollen.
	internal static string Rolle(BarriereKnoten k) => k.Rolle switch
	{
		AutomationRolle.Window or AutomationRolle.Pane => "group",
		AutomationRolle.Label => "",
		AutomationRolle.Button or AutomationRolle.Hyperlink => "button",
		AutomationRolle.CheckBox => "checkbox",
		AutomationRolle.Switch => "switch",
		AutomationRolle.RadioButton => "radio",
		AutomationRolle.Edit or AutomationRolle.Text => "textbox",
		AutomationRolle.List => "listbox",
		AutomationRolle.ListItem => "option",
		AutomationRolle.Tree => "tree",
		AutomationRolle.TreeItem => "treeitem",
		AutomationRolle.Tab => "tablist",
		AutomationRolle.TabItem => "tab",
		AutomationRolle.Menu => "menu",
		AutomationRolle.Toolbar => "toolbar",
		AutomationRolle.MenuItem => (k.Muster.HasFlag(BarriereMuster.Umschaltbar) ? "menuitemcheckbox" : "menuitem"),
		AutomationRolle.ScrollBar => "scrollbar",
		AutomationRolle.Group => "region",
		AutomationRolle.Slider => "slider",
		AutomationRolle.ProgressBar => "progressbar",
		AutomationRolle.Image => "img",
		AutomationRolle.ToolTip => "tooltip",
		AutomationRolle.ComboBox => "combobox",
		AutomationRolle.RangeBar => "spinbutton",
		AutomationRolle.Separator => "separator",
		AutomationRolle.Table => "grid",
		AutomationRolle.Row => "row",
		AutomationRolle.Cell => "gridcell",
		AutomationRolle.ColumnHeaderCell => "columnheader",
		AutomationRolle.Link => "link",
		AutomationRolle.Thumb => "separator",
		AutomationRolle.Dialog => k.Meldung ? "alertdialog" : "dialog",
		AutomationRolle.Expander => "group",
		AutomationRolle.DropDown => (k.Muster.HasFlag(BarriereMuster.Klappbar) ? "combobox" : "group"),
		AutomationRolle.Ribbon => "group",
		AutomationRolle.SearchBox => "searchbox",
		AutomationRolle.RadioGroup => "radiogroup",
		AutomationRolle.MenuBar => "menubar",
		AutomationRolle.StatusBar => "status",
		AutomationRolle.InfoToolTip => k.Live == AutomationLiveSetting.Assertive ? "alert" : "status",
		_ => "group"
	};

	internal static int Bits(BarriereKnoten k)
	{
		var z = k.Zustand;
		var b = 0;
		if (z.HasFlag(AutomationZustand.Aktiviert)) b |= Aktiv;
		if (z.HasFlag(AutomationZustand.Fokussierbar)) b |= Fokussierbar;
		if (z.HasFlag(AutomationZustand.Ausgewaehlt)) b |= Gewaehlt;
		if (k.Muster.HasFlag(BarriereMuster.Umschaltbar))
		{
			b |= Umschalter;
			if (k.Umschaltzustand == ToggleState.On) b |= Angekreuzt;
			if (k.Umschaltzustand == ToggleState.Indeterminate) b |= Gemischt;
		}
		else if (z.HasFlag(AutomationZustand.Angekreuzt)) b |= Angekreuzt;
		var oeffner = k.Rolle == AutomationRolle.Ribbon;
		if (!oeffner && k.Muster.HasFlag(BarriereMuster.Klappbar) && k.Klappzustand != ExpandCollapseState.LeafNode)
		{
			b |= Klappbar;
			if (k.Klappzustand == ExpandCollapseState.Expanded) b |= Aufgeklappt;
		}
		if (z.HasFlag(AutomationZustand.NurLesen) || k.Muster.HasFlag(BarriereMuster.Wert) && k.WertNurLesen) b |= NurLesen;
		if (z.HasFlag(AutomationZustand.Mehrzeilig)) b |= Mehrzeilig;
		if (z.HasFlag(AutomationZustand.MehrfachAuswaehlbar) || k.Mehrfachauswahl) b |= Mehrfach;
		if (!oeffner && z.HasFlag(AutomationZustand.Aufpoppend)) b |= Popup;
		if (z.HasFlag(AutomationZustand.Editierbar)) b |= Editierbar;
		if (k.Rolle == AutomationRolle.DropDown && k.Muster.HasFlag(BarriereMuster.Klappbar)) b |= Dialogklappe;
		if (k.Kennwort) b |= Kennwort;
		if (k.Muster.HasFlag(BarriereMuster.WerteBereich)) b |= Bereich;
		if (k.TeilerAusrichtung == AutomationOrientation.Vertical) b |= Senkrecht;
		return b;
	}

	internal static BarriereAktion? Klick(BarriereKnoten k)
	{
		// Aufrufen vor Umschalten vor Wählen vor Auf- und Zuklappen.
		if (k.Muster.HasFlag(BarriereMuster.Aufrufbar)) return BA.Aufrufen;
		if (k.Muster.HasFlag(BarriereMuster.Umschaltbar)) return BA.Umschalten;
		if (k.Muster.HasFlag(BarriereMuster.Gewaehlt)) return BA.Wahlen;
		if (k.Muster.HasFlag(BarriereMuster.Klappbar) && k.Klappzustand != ExpandCollapseState.LeafNode)
			return k.Klappzustand == ExpandCollapseState.Expanded ? BA.Klappen : BA.Ausklappen;
		return null;
	}

	private static string Zahl(int wert) => wert.ToString(CultureInfo.InvariantCulture);

	private static string Komma(double wert) => double.IsFinite(wert)
		? Math.Round(wert, 2).ToString(CultureInfo.InvariantCulture)
		: "0";

	// Kürzt den Text und ersetzt Tabulator und Zeilenenden durch Leerzeichen:
	// sie trennen die Felder und die Zeilen des Satzes.
	private static string Sauber(string text, int max) { var z = new StringBuilder(); Sauber(z, text, max); return z.ToString(); }

	private static void Sauber(StringBuilder z, string text, int max)
	{
		// Fällt der Schnitt mitten in ein Ersatzpaar, bleibt dessen erste
		// Hälfte weg.
		var anzahl = Math.Min(text.Length, max);
		if (anzahl < text.Length && anzahl > 0 && char.IsHighSurrogate(text[anzahl - 1])) anzahl--;
		var stueck = text.AsSpan(0, anzahl);
		if (stueck.IndexOfAny('\t', '\n', '\r') < 0) { z.Append(stueck); return; }
		foreach (var ch in stueck) z.Append(ch is '\t' or '\n' or '\r' ? ' ' : ch);
	}
}
