// Stand-in for the Wellavik.UI framework core: holds only what the browser host and its example call.

using System.Runtime.ExceptionServices;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Ein Host des Gerüsts auf einer Plattform.</summary>
public interface IWellavikHost
{
	/// <summary>Die Darstellung, die das System gerade vorgibt.</summary>
	SystemDarstellung LeseSystemDarstellung();
}

/// <summary>Ein Host, der Fenster öffnet.</summary>
public interface IFensterHost
{
	/// <summary>Öffnet ein Fenster.</summary>
	IHostWindow ErzeugeFenster(FensterOptionen optionen);
}

/// <summary>Ein Fenster der Plattform, in das das Gerüst zeichnet.</summary>
public interface IHostWindow : IDisposable
{
	/// <summary>Meldet eine Eingabe.</summary>
	event Action<EingabeEreignis>? Eingabe;
	/// <summary>Meldet eine Änderung des Fensters.</summary>
	event Action<FensterAenderung>? Geaendert;
	/// <summary>Ruft zum Zeichnen eines angeforderten Bilds, mit der Zeit in Millisekunden.</summary>
	event Action<long>? BildTakt;
	/// <summary>Zeigt die geänderten Bereiche der Fläche.</summary>
	void ZeigeBereiche(ReadOnlySpan<PixelRechteck> geaendert, PixelFlaeche flaeche);
	/// <summary>Verlangt ein Bild zum nächsten Takt.</summary>
	void FordereBildAn();
	/// <summary>Macht das Fenster sichtbar.</summary>
	void Zeige();
	/// <summary>Setzt den Titel.</summary>
	void SetzeTitel(string titel);
	/// <summary>Der Zustand des Fensters.</summary>
	WindowState Zustand { get; }
	/// <summary>Wünscht einen Zustand.</summary>
	void SetzeZustand(WindowState zustand);
	/// <summary>Ein Takt der Plattform, mit der Zeit in Millisekunden.</summary>
	void Takt(double zeit);
}

/// <summary>Ein Fenster, das Text über die Plattform eingeben lässt.</summary>
public interface IHostTexteingabe
{
	/// <summary>Meldet den Zustand der Texteingabe.</summary>
	void SetzeTexteingabe(TexteingabeZustand zustand);
}

/// <summary>Ein Fenster mit Zeigerform.</summary>
public interface IHostCursor
{
	/// <summary>Setzt die Zeigerform.</summary>
	void SetzeCursor(Cursor cursor);
}

/// <summary>Ein Fenster, das einen Barrierebaum an Hilfsmittel reicht.</summary>
public interface IHostBarriere
{
	/// <summary>Setzt den Baum oder nimmt ihn mit null ab.</summary>
	void SetzeBarriere(Barrierebaum? baum);
}

/// <summary>Ein Fenster mit belegten Rändern.</summary>
public interface IHostEinzuege
{
	/// <summary>Die belegten Ränder in Layoutpixeln.</summary>
	Fenstereinzuege Einzuege { get; }
}

/// <summary>Ein Fenster, das Ablagen annimmt.</summary>
public interface IHostAblage
{
	/// <summary>Setzt die Eingabe, deren Ablagewirkung gilt, oder nimmt sie mit null ab.</summary>
	void SetzeAblageziel(EingabeVerwaltung? ziel);
}

/// <summary>Die Wünsche an ein neues Fenster.</summary>
public sealed class FensterOptionen
{
	public string Titel { get; init; } = "";
	public Size BegrenzteGroesse { get; init; }
}

/// <summary>Was sich an einem Fenster geändert hat.</summary>
public enum FensterAenderungsArt
{
	Geschlossen, Skalierung, Groesse, Einzuege, Sichtbar, Verborgen, VollbildEin, VollbildAus, Fokus, Unfokus
}

/// <summary>Eine Änderung eines Fensters mit seiner Größe und Skalierung danach.</summary>
public readonly record struct FensterAenderung(FensterAenderungsArt Art, Size Groesse, double Skalierung);

/// <summary>Die belegten Ränder eines Fensters: sichere Zone und Tastatur.</summary>
public readonly record struct Fenstereinzuege(Thickness Sicher, Thickness Tastatur)
{
	/// <summary>Die Ränder, jeder auf 0 bis zur Breite oder Höhe begrenzt; NaN und negative werden 0.</summary>
	public static Fenstereinzuege Begrenzt(Thickness sicher, Thickness tastatur, Size groesse) =>
		new(Begrenze(sicher, groesse), Begrenze(tastatur, groesse));

	private static Thickness Begrenze(Thickness t, Size g) => new(
		Kappe(t.Left, g.Width), Kappe(t.Top, g.Height), Kappe(t.Right, g.Width), Kappe(t.Bottom, g.Height));

	private static double Kappe(double wert, double max) =>
		wert > 0 ? Math.Min(wert, max > 0 ? max : 0) : 0;
}

/// <summary>Ruft Ereignisse so, dass eine Ausnahme die übrigen Empfänger nicht aufhält.</summary>
public static class Ausnahmefalle
{
	/// <summary>Ruft jeden Empfänger; danach wird die erste Ausnahme weitergeworfen.</summary>
	public static void Rufe<T>(Action<T>? ereignis, T wert)
	{
		if (ereignis is null) return;
		ExceptionDispatchInfo? erste = null;
		foreach (var aufruf in Delegate.EnumerateInvocationList(ereignis))
		{
			try { aufruf(wert); }
			catch (Exception e) { erste ??= ExceptionDispatchInfo.Capture(e); }
		}
		erste?.Throw();
	}
}
