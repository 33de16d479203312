// Stand-in for the Wellavik.UI framework core: holds only what the browser host and its example call.

using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Drucken;

/// <summary>Das Format der Seiten in 1/96 Zoll.</summary>
public sealed class Seiteneinrichtung
{
	public static Seiteneinrichtung A4 { get; } = new(new Size(793.7, 1122.5));

	/// <summary>Legt das Seitenformat fest.</summary>
	public Seiteneinrichtung(Size seite)
	{
		if (!(seite.Width > 0 && seite.Height > 0 && double.IsFinite(seite.Width) && double.IsFinite(seite.Height)))
			throw new ArgumentOutOfRangeException(nameof(seite));
		Seite = seite;
	}

	public Size Seite { get; }
}

/// <summary>Ein Druckauftrag.</summary>
public sealed class Druckauftrag
{
	/// <summary>Legt den Auftrag an.</summary>
	public Druckauftrag(int seitenzahl, string titel, Seiteneinrichtung einrichtung)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(seitenzahl);
		ArgumentNullException.ThrowIfNull(titel);
		ArgumentNullException.ThrowIfNull(einrichtung);
		Seitenzahl = seitenzahl;
		Titel = titel;
		Einrichtung = einrichtung;
	}

	public int Seitenzahl { get; }
	public string Titel { get; }
	public Seiteneinrichtung Einrichtung { get; }
}

/// <summary>Druckt Aufträge.</summary>
public interface IDruckdienst
{
	bool KannDrucken { get; }
	/// <summary>Druckt; true, wenn der Druck erfolgt ist.</summary>
	Task<bool> DruckeAsync(Druckauftrag auftrag, CancellationToken abbruch = default);
}

/// <summary>Rastert die Seiten eines Auftrags. Der Platzhalter zeichnet nicht: jede Seite ist weiß.</summary>
public static class Seitenraster
{
	/// <summary>Die Seite als deckend weiße Fläche ihrer Größe bei dieser Auflösung.</summary>
	public static PixelFlaeche Rastere(Druckauftrag auftrag, int seite, double dpi)
	{
		ArgumentNullException.ThrowIfNull(auftrag);
		ArgumentOutOfRangeException.ThrowIfNegative(seite);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(seite, auftrag.Seitenzahl);
		if (!(dpi > 0 && double.IsFinite(dpi))) throw new ArgumentOutOfRangeException(nameof(dpi));
		var format = auftrag.Einrichtung.Seite;
		var flaeche = new PixelFlaeche(Pixel(format.Width, dpi), Pixel(format.Height, dpi));
		Array.Fill(flaeche.Pixel, 0xFFFFFFFFu);
		return flaeche;
	}

	private static int Pixel(double laenge, double dpi) =>
		(int)Math.Clamp(Math.Round(laenge * dpi / 96), 1, 65535);
}
