// Stand-in for the Wellavik.UI framework core: holds only what the browser host and its example call.

using System.IO.Compression;
using System.Buffers.Binary;

namespace Wellavik.UI.Raster;

/// <summary>Ein Rechteck in ganzen Pixeln.</summary>
public readonly record struct PixelRechteck(int X, int Y, int Breite, int Hoehe)
{
	/// <summary>Die erste Spalte rechts des Rechtecks.</summary>
	public int Rechts => (int)Math.Clamp((long)X + Breite, int.MinValue, int.MaxValue);
	/// <summary>Die erste Zeile unter dem Rechteck.</summary>
	public int Unten => (int)Math.Clamp((long)Y + Hoehe, int.MinValue, int.MaxValue);
	/// <summary>Ob das Rechteck keine Fläche hat.</summary>
	public bool IstLeer => Breite <= 0 || Hoehe <= 0;

	/// <summary>Die Schnittmenge beider Rechtecke; leer, wenn sie sich nicht überlappen.</summary>
	public PixelRechteck Schnitt(PixelRechteck anderes)
	{
		if (IstLeer || anderes.IstLeer) return default;
		var x = Math.Max(X, anderes.X);
		var y = Math.Max(Y, anderes.Y);
		var rechts = Math.Min((long)X + Breite, (long)anderes.X + anderes.Breite);
		var unten = Math.Min((long)Y + Hoehe, (long)anderes.Y + anderes.Hoehe);
		return rechts <= x || unten <= y ? default : new(x, y, (int)(rechts - x), (int)(unten - y));
	}
}

/// <summary>Eine Pixelfläche, vormultipliziertes ARGB zeilenweise.</summary>
public sealed class PixelFlaeche
{
	/// <summary>Legt eine durchsichtige Fläche an.</summary>
	public PixelFlaeche(int breite, int hoehe)
	{
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(breite);
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(hoehe);
		Breite = breite;
		Hoehe = hoehe;
		Pixel = new uint[checked(breite * hoehe)];
	}

	public int Breite { get; }
	public int Hoehe { get; }
	public uint[] Pixel { get; }
	/// <summary>Die ganze Fläche als Rechteck.</summary>
	public PixelRechteck Gesamt => new(0, 0, Breite, Hoehe);
}

/// <summary>Schreibt Pixelflächen als PNG.</summary>
public static class PngDatei
{
	private static readonly uint[] CrcTafel = BaueTafel();

	/// <summary>Schreibt die Fläche als PNG mit 8 Bit RGBA.</summary>
	public static void Schreibe(PixelFlaeche flaeche, Stream ziel)
	{
		ArgumentNullException.ThrowIfNull(flaeche);
		ArgumentNullException.ThrowIfNull(ziel);
		ziel.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);

		var kopf = new byte[13];
		BinaryPrimitives.WriteInt32BigEndian(kopf, flaeche.Breite);
		BinaryPrimitives.WriteInt32BigEndian(kopf.AsSpan(4), flaeche.Hoehe);
		kopf[8] = 8;  // Bit je Kanal
		kopf[9] = 6;  // RGBA
		SchreibeBlock(ziel, "IHDR", kopf);

		using var daten = new MemoryStream();
		using (var zlib = new ZLibStream(daten, CompressionLevel.Optimal, leaveOpen: true))
		{
			var zeile = new byte[1 + flaeche.Breite * 4];
			for (var y = 0; y < flaeche.Hoehe; y++)
			{
				// Filter 0 je Zeile, danach die Pixel ohne Vormultiplikation.
				zeile[0] = 0;
				var quelle = flaeche.Pixel.AsSpan(y * flaeche.Breite, flaeche.Breite);
				for (int i = 0, o = 1; i < quelle.Length; i++, o += 4)
				{
					var argb = quelle[i];
					var a = argb >> 24;
					if (a == 0) { zeile.AsSpan(o, 4).Clear(); continue; }
					zeile[o] = Entmultipliziere(argb >> 16 & 255, a);
					zeile[o + 1] = Entmultipliziere(argb >> 8 & 255, a);
					zeile[o + 2] = Entmultipliziere(argb & 255, a);
					zeile[o + 3] = (byte)a;
				}
				zlib.Write(zeile);
			}
		}
		SchreibeBlock(ziel, "IDAT", daten.GetBuffer().AsSpan(0, (int)daten.Length));
		SchreibeBlock(ziel, "IEND", []);
	}

	// Rundet zum nächsten Wert und kappt Kanäle über der Deckkraft bei 255.
	private static byte Entmultipliziere(uint kanal, uint a) =>
		a >= 255 ? (byte)kanal : (byte)Math.Min(255, (kanal * 255 + a / 2) / a);

	private static void SchreibeBlock(Stream ziel, string art, ReadOnlySpan<byte> inhalt)
	{
		Span<byte> zahl = stackalloc byte[4];
		BinaryPrimitives.WriteInt32BigEndian(zahl, inhalt.Length);
		ziel.Write(zahl);
		Span<byte> name = stackalloc byte[4];
		for (var i = 0; i < 4; i++) name[i] = (byte)art[i];
		ziel.Write(name);
		ziel.Write(inhalt);
		// Die Prüfsumme deckt Art und Inhalt.
		var crc = Crc(Crc(0xFFFFFFFFu, name), inhalt) ^ 0xFFFFFFFFu;
		BinaryPrimitives.WriteUInt32BigEndian(zahl, crc);
		ziel.Write(zahl);
	}

	private static uint Crc(uint crc, ReadOnlySpan<byte> daten)
	{
		foreach (var b in daten) crc = CrcTafel[(crc ^ b) & 0xFF] ^ (crc >> 8);
		return crc;
	}

	private static uint[] BaueTafel()
	{
		var tafel = new uint[256];
		for (uint n = 0; n < 256; n++)
		{
			var c = n;
			for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
			tafel[n] = c;
		}
		return tafel;
	}
}
