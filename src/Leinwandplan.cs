/*
 * Turns changed regions of a pixel surface into a few RGBA blocks for an HTML canvas. Plane clips
 * the reported rectangles and then copies either each one or just their bounding box. Rechtecke
 * and Pixel show the result until the next Plane call, with each block's rows packed back to back.
 */
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Browser;

internal sealed class Leinwandplan
{
	/// <summary>
	/// 128 ints hold four values for each of at most MaxRechtecke rectangles.
	/// </summary>
	private int[] _rechtecke = new int[128];
	private byte[] _pixel = Array.Empty<byte>();

	public const int MaxRechtecke = 32;

	/// <summary>Je Rechteck vier int32: x, y, Breite, Höhe.</summary>
	public ReadOnlySpan<int> Rechtecke => _rechtecke.AsSpan(0, _anzahl * 4);
	public ReadOnlySpan<byte> Pixel => _pixel.AsSpan(0, _bytes);
	public int Anzahl => _anzahl;

	private int _anzahl, _bytes;

	/// <summary>Übernimmt die geändert gemeldeten Rechtecke als wenige RGBA-Flächen.</summary>
	public int Plane(ReadOnlySpan<PixelRechteck> bereiche, PixelFlaeche flaeche)
	{
		ArgumentNullException.ThrowIfNull(flaeche);

		// Resetting here means the spans come back empty when nothing valid remains.
		_anzahl = 0;
		_bytes = 0;
		var gesamt = flaeche.Gesamt;
		int gültig = 0;
		long großeBytes = 0;
		int x = int.MaxValue, y = int.MaxValue, rechts = int.MinValue, unten = int.MinValue;
		foreach (var vollständig in bereiche)
		{
			var bereich = vollständig.Schnitt(gesamt);
			if (bereich.IstLeer) continue;
			gültig++;
			// For example, a 10 by 5 area adds 200 bytes.
			großeBytes += (long)bereich.Breite * bereich.Hoehe * sizeof(uint);
			x = Math.Min(x, bereich.X);
			y = Math.Min(y, bereich.Y);
			rechts = Math.Max(rechts, bereich.Rechts);
			unten = Math.Max(unten, bereich.Unten);
		}
		if (gültig == 0) return 0;
		// With more than 32 rectangles, or overlaps that together exceed the whole surface, a
		// single bounding box is sent instead.
		if (gültig > MaxRechtecke || großeBytes > (long)gesamt.Breite * gesamt.Hoehe * sizeof(uint))
		{
			Fuege(flaeche, new(x, y, rechts - x, unten - y), (long)(rechts - x) * (unten - y) * sizeof(uint));
			return _anzahl;
		}

		// The buffer is sized for the full sum once, so each Fuege below is passed zero and skips
		// growing.
		Reserviere(großeBytes, flaeche);
		foreach (var vollständig in bereiche)
		{
			var bereich = vollständig.Schnitt(gesamt);
			if (!bereich.IstLeer) Fuege(flaeche, bereich, 0);
		}
		return _anzahl;
	}

	private void Fuege(PixelFlaeche flaeche, PixelRechteck s, long reservieren)
	{
		if (reservieren > 0) Reserviere(reservieren, flaeche);
		var k = _anzahl * 4;
		(_rechtecke[k], _rechtecke[k + 1], _rechtecke[k + 2], _rechtecke[k + 3]) = (s.X, s.Y, s.Breite, s.Hoehe);
		_anzahl++;
		var quelle = flaeche.Pixel.AsSpan();
		int zeilenbytes = s.Breite * sizeof(uint);
		for (int zeile = s.Y; zeile < s.Unten; zeile++)
		{
			// The source is row-major with a stride of flaeche.Breite pixels, and the target rows
			// are packed at Breite times four bytes.
			InRgba(quelle.Slice(zeile * flaeche.Breite + s.X, s.Breite), _pixel.AsSpan(_bytes, zeilenbytes));
			_bytes += zeilenbytes;
		}
	}

	private void Reserviere(long bytes, PixelFlaeche flaeche)
	{
		// The buffer at least doubles, but never beyond the size of the whole surface, which every
		// path here fits within.
		if (_pixel.Length < bytes) _pixel = new byte[Math.Min(Math.Max(bytes, _pixel.Length * 2L),
			(long)flaeche.Breite * flaeche.Hoehe * sizeof(uint))];
	}

	/// <summary>Die Farbreihenfolge der HTML-Leinwand ist RGBA, nicht das BGRA des Puffers.</summary>
	internal static void InRgba(ReadOnlySpan<uint> quelle, Span<byte> ziel)
	{
		for (int i = 0, o = 0; i < quelle.Length; i++, o += sizeof(uint))
		{
			var argb = quelle[i];
			var a = argb >> 24;
			if (a >= 255)
			{
				ziel[o] = (byte)(argb >> 16);
				ziel[o + 1] = (byte)(argb >> 8);
				ziel[o + 2] = (byte)argb;
				ziel[o + 3] = 255;
			}
			else if (a == 0) ziel.Slice(o, 4).Clear();
			else
			{
				var aufrunden = a / 2;
				// Partial alpha is undone with rounding; for example, a = 128 and r = 64 give
				// (16320 + 64) / 128 = 128.
				ziel[o] = (byte)Math.Min(255, ((argb >> 16 & 255) * 255 + aufrunden) / a);
				ziel[o + 1] = (byte)Math.Min(255, ((argb >> 8 & 255) * 255 + aufrunden) / a);
				ziel[o + 2] = (byte)Math.Min(255, ((argb & 255) * 255 + aufrunden) / a);
				ziel[o + 3] = (byte)a;
			}
		}
	}
}
