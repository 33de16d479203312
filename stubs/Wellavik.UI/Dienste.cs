// Stand-in for the Wellavik.UI framework core: holds only what the browser host and its example call.

using Wellavik.UI.Media;

namespace Wellavik.UI.Dienste;

/// <summary>Eine Datei, die der Host zum Lesen oder Schreiben reicht.</summary>
public abstract class Datei
{
	/// <summary>Legt Namen und Größe fest.</summary>
	protected Datei(string name, long? groesse)
	{
		ArgumentNullException.ThrowIfNull(name);
		Name = name;
		Groesse = groesse;
	}

	public string Name { get; }
	public long? Groesse { get; }
	/// <summary>Öffnet die Datei zum Lesen.</summary>
	public abstract Stream OeffneLesen();
	/// <summary>Öffnet die Datei zum Schreiben.</summary>
	public abstract Stream OeffneSchreiben();
}

/// <summary>Ein gewählter Ordner.</summary>
public abstract class Ordner
{
}

/// <summary>Ein Dateityp der Auswahl: Name, Muster wie <c>*.txt</c> und Medientypen.</summary>
public sealed class Dateityp
{
	/// <summary>Legt den Typ an; die Endungen folgen aus den Mustern.</summary>
	public Dateityp(string name, IReadOnlyList<string> muster, IReadOnlyList<string>? mimeTypen = null)
	{
		ArgumentNullException.ThrowIfNull(name);
		ArgumentNullException.ThrowIfNull(muster);
		Name = name;
		Muster = muster;
		MimeTypen = mimeTypen;
		var endungen = new List<string>();
		foreach (var m in muster)
		{
			// "*.txt" gibt "txt"; "*.*", "*" und Muster mit weiteren Platzhaltern geben keine Endung.
			var endung = (m ?? "").Trim().TrimStart('*').TrimStart('.');
			if (endung.Length > 0 && endung.IndexOfAny(['*', '?']) < 0 && !endungen.Contains(endung))
				endungen.Add(endung);
		}
		Endungen = endungen;
	}

	public string Name { get; }
	public IReadOnlyList<string> Muster { get; }
	public IReadOnlyList<string>? MimeTypen { get; }
	public IReadOnlyList<string> Endungen { get; }
}

/// <summary>Die Wünsche an einen Öffnen-Dialog.</summary>
public sealed class DateiOeffnenOptionen
{
	public IReadOnlyList<Dateityp> Dateitypen { get; init; } = [];
	public bool Mehrfach { get; init; }

	/// <summary>Eine geprüfte Kopie: keine fehlenden Listen oder Einträge.</summary>
	public DateiOeffnenOptionen Geprueft() => new()
	{
		Dateitypen = Dateitypen?.Where(t => t is not null).ToArray() ?? [],
		Mehrfach = Mehrfach
	};
}

/// <summary>Die Wünsche an einen Speichern-Dialog.</summary>
public sealed class DateiSpeichernOptionen
{
	public IReadOnlyList<Dateityp> Dateitypen { get; init; } = [];
	public string Vorschlag { get; init; } = "";
	public string Standardendung { get; init; } = "";

	/// <summary>Eine geprüfte Kopie: keine fehlenden Werte, der Vorschlag ein bloßer
	/// Dateiname, die Endung ohne führenden Punkt.</summary>
	public DateiSpeichernOptionen Geprueft() => new()
	{
		Dateitypen = Dateitypen?.Where(t => t is not null).ToArray() ?? [],
		Vorschlag = Dateiname(Vorschlag),
		Standardendung = Dateiname(Standardendung).TrimStart('.')
	};

	// Nur der letzte Teil eines Pfads bleibt, ohne Zeichen, die in keinem Dateinamen stehen dürfen.
	private static string Dateiname(string? text)
	{
		var name = text ?? "";
		name = name[(name.LastIndexOfAny(['/', '\\']) + 1)..];
		return string.Concat(name.Where(c => c >= ' ' && c != 127 && "<>:\"|?*".IndexOf(c) < 0)).Trim();
	}
}

/// <summary>Die Wünsche an eine Ordnerwahl.</summary>
public sealed class OrdnerOptionen
{
}

/// <summary>Die Zwischenablage für Text.</summary>
public interface IZwischenablage
{
	/// <summary>Der Text der Zwischenablage, falls einer.</summary>
	string? LeseText();
	/// <summary>Schreibt Text; false, wenn es nicht ging.</summary>
	bool SchreibeText(ReadOnlySpan<char> text);
}

/// <summary>Die Dialoge zum Öffnen, Speichern und Ordnerwählen.</summary>
public interface IDateiauswahl
{
	bool KannOeffnen { get; }
	bool KannSpeichern { get; }
	bool KannOrdnerWaehlen { get; }
	/// <summary>Lässt Dateien wählen; leer bei Abbruch.</summary>
	Task<IReadOnlyList<Datei>> OeffneAsync(DateiOeffnenOptionen optionen, CancellationToken abbruch = default);
	/// <summary>Lässt ein Speicherziel wählen; null bei Abbruch.</summary>
	Task<Datei?> SpeichereAsync(DateiSpeichernOptionen optionen, CancellationToken abbruch = default);
	/// <summary>Lässt Ordner wählen; leer bei Abbruch.</summary>
	Task<IReadOnlyList<Ordner>> WaehleOrdnerAsync(OrdnerOptionen optionen, CancellationToken abbruch = default);
}

/// <summary>Eine Farbe vom Bildschirm wählen.</summary>
public interface IPipette
{
	bool KannWaehlen { get; }
	/// <summary>Die gewählte Farbe; null bei Abbruch.</summary>
	Task<Color?> WaehleAsync(CancellationToken abbruch = default);
}

/// <summary>Die Wirkungen einer Ablage.</summary>
[Flags]
public enum DragDropEffects { None = 0, Copy = 1, Move = 2, Link = 4 }

/// <summary>Gezogene oder abgelegte Daten: Dateien, Text und Adressen, je null, bis sie gesetzt sind.</summary>
public sealed class DataObject
{
	public IReadOnlyList<Datei>? Dateien { get; private set; }
	public string? Text { get; private set; }
	public IReadOnlyList<Uri>? Adressen { get; private set; }

	public void SetDateien(IReadOnlyList<Datei> dateien) => Dateien = dateien ?? throw new ArgumentNullException(nameof(dateien));
	public void SetText(string text) => Text = text ?? throw new ArgumentNullException(nameof(text));
	public void SetAdressen(IReadOnlyList<Uri> adressen) => Adressen = adressen ?? throw new ArgumentNullException(nameof(adressen));
}

/// <summary>Liest die Formate gezogener Daten.</summary>
public static class Ziehformate
{
	/// <summary>Liest <c>text/uri-list</c> (RFC 2483): Zeilen mit '#' sind Kommentare,
	/// leere fallen weg, übrig bleiben nur absolute Adressen.</summary>
	public static (IReadOnlyList<string> Kommentare, IReadOnlyList<Uri> Adressen) LiesUriListe(string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		var kommentare = new List<string>();
		var adressen = new List<Uri>();
		foreach (var roh in text.Split('\n'))
		{
			var zeile = roh.Trim();
			if (zeile.Length == 0) continue;
			if (zeile[0] == '#') kommentare.Add(zeile[1..].Trim());
			// Ein Pfad wie "/a/b" oder "C:\a" gälte .NET als Datei-Uri; gezählt wird nur, was
			// selbst mit seinem Schema beginnt.
			else if (Uri.TryCreate(zeile, UriKind.Absolute, out var uri)
				&& zeile.StartsWith(uri.Scheme + ":", StringComparison.OrdinalIgnoreCase))
				adressen.Add(uri);
		}
		return (kommentare, adressen);
	}
}
