// Stand-in for the Wellavik.UI framework core: holds only what the browser host and its example call.

using System.Text;
using Wellavik.UI.Dienste;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>Eine Taste nach ihrer Lage; die Werte sind mit der Tastentabelle des Browsers festgelegt.</summary>
public enum Key : byte
{
	Unbekannt = 0,
	Backspace, Tab, Enter, Escape, Space, PageUp, PageDown, End, Home, ArrowLeft, ArrowUp, ArrowRight,
	ArrowDown, Insert, Delete, PrintScreen, Pause, CapsLock, NumLock, ScrollLock, ContextMenu,
	D0 = 22, D1, D2, D3, D4, D5, D6, D7, D8, D9,
	A = 32, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
	Numpad0 = 58, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
	NumpadMultiply = 68, NumpadAdd, NumpadComma, NumpadSubtract, NumpadDecimal, NumpadDivide,
	F1 = 74, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
	F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24,
	LeftShift = 98, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt, LeftMeta, RightMeta,
	Semikolon, Gleich, Komma, Minus, Punkt, Schraegstrich, Gravis, LinkeEckklammer, Rueckstrich,
	RechteEckklammer, Apostroph, IntlBackslash
}

/// <summary>Die gehaltenen Umschalttasten.</summary>
[Flags]
public enum ModifierKeys { None = 0, Shift = 1, Control = 2, Alt = 4, Meta = 8 }

/// <summary>Das Gerät eines Zeigers.</summary>
public enum ZeigerArt { Maus, Touch, Stift }

/// <summary>Die Tasten eines Zeigers, nach den Bits von <c>buttons</c> im DOM.</summary>
[Flags]
public enum ZeigerTasten : byte { Keine = 0, Links = 1, Rechts = 2, Mitte = 4, X1 = 8, X2 = 16 }

/// <summary>Die Art eines Eingabeereignisses.</summary>
public enum EingabeArt
{
	ZeigerRunter, ZeigerBewegt, ZeigerHoch, ZeigerAbbruch, ZeigerVerlassen, Rad, TasteRunter, TasteHoch, Text,
	KompositionBeginn, KompositionAenderung, KompositionEnde, AblageDarueber, AblageVerlassen, AblageAbgelegt
}

/// <summary>Ein Eingabeereignis; welche Felder es trägt, hängt von seiner Art ab. Das Rad zählt
/// in Rasten, <see cref="Caret"/> ist -1 ohne Schreibmarke.</summary>
public readonly struct EingabeEreignis
{
	public EingabeArt Art { get; private init; }
	public long Zeit { get; private init; }
	public ModifierKeys Umschalttasten { get; private init; }
	public uint ZeigerId { get; private init; }
	public ZeigerArt ZeigerArt { get; private init; }
	public Point Lage { get; private init; }
	public ZeigerTasten Tasten { get; private init; }
	public ZeigerTasten Aktionstaste { get; private init; }
	public float Druck { get; private init; }
	public double RadX { get; private init; }
	public double RadY { get; private init; }
	public Key Schluessel { get; private init; }
	public bool Wiederholung { get; private init; }
	public Rune Zeichen { get; private init; }
	public string? Kompositionstext { get; private init; }
	public int Caret { get; private init; }
	public DataObject? Daten { get; private init; }
	public DragDropEffects Erlaubt { get; private init; }

	/// <summary>Ein Ereignis eines Zeigers.</summary>
	public static EingabeEreignis Zeiger(EingabeArt art, uint id, ZeigerArt zeigerArt, Point lage, ZeigerTasten tasten,
		ZeigerTasten aktionstaste, ModifierKeys mod, long zeit, float druck) => new()
	{
		Art = art, ZeigerId = id, ZeigerArt = zeigerArt, Lage = lage, Tasten = tasten,
		Aktionstaste = aktionstaste, Umschalttasten = mod, Zeit = zeit, Druck = druck
	};

	/// <summary>Eine Drehung des Rads in Rasten.</summary>
	public static EingabeEreignis Rad(uint id, Point lage, double dx, double dy, ModifierKeys mod, long zeit) => new()
	{
		Art = EingabeArt.Rad, ZeigerId = id, Lage = lage, RadX = dx, RadY = dy, Umschalttasten = mod, Zeit = zeit
	};

	/// <summary>Eine gedrückte oder gelöste Taste.</summary>
	public static EingabeEreignis Taste(bool runter, Key taste, ModifierKeys mod, bool wiederholung, long zeit) => new()
	{
		Art = runter ? EingabeArt.TasteRunter : EingabeArt.TasteHoch, Schluessel = taste, Umschalttasten = mod,
		Wiederholung = wiederholung, Zeit = zeit
	};

	/// <summary>Ein eingegebenes Zeichen.</summary>
	public static EingabeEreignis Text(Rune zeichen, ModifierKeys mod, long zeit) => new()
	{
		Art = EingabeArt.Text, Zeichen = zeichen, Umschalttasten = mod, Zeit = zeit
	};

	/// <summary>Ein Schritt einer Komposition.</summary>
	public static EingabeEreignis Komposition(EingabeArt art, string? text, int caret, long zeit) => new()
	{
		Art = art, Kompositionstext = text, Caret = caret, Zeit = zeit
	};

	/// <summary>Ein Schritt einer Ablage: darüber, verlassen oder abgelegt.</summary>
	public static EingabeEreignis Ablage(EingabeArt art, Point lage, DataObject? daten, DragDropEffects erlaubt,
		ModifierKeys mod, long zeit) => new()
	{
		Art = art, Lage = lage, Daten = daten, Erlaubt = erlaubt, Umschalttasten = mod, Zeit = zeit
	};
}

/// <summary>Die Art der Bildschirmtastatur.</summary>
public enum Tastaturart { Text, Versteckt, Zahlen, Telefon, Mail, Adresse, Suche }

/// <summary>Die Aktion der Eingabetaste.</summary>
public enum Eingabeaktion { Keine, Erledigt, Weiter, Los, Suchen, Senden }

/// <summary>Der Zustand der Texteingabe, den die Anwendung dem Host meldet; <c>Caret</c> in Layoutpixeln.</summary>
public readonly record struct TexteingabeZustand(bool Aktiv, Rect Caret, Tastaturart Tastatur = Tastaturart.Text,
	bool Kennwort = false, bool ImeErlaubt = true, bool Mehrzeilig = false, Eingabeaktion Aktion = Eingabeaktion.Keine);

/// <summary>Die Eingabe eines Fensters, soweit der Host sie liest.</summary>
public sealed class EingabeVerwaltung
{
	/// <summary>Die Wirkung, die eine Ablage über dem Fenster gerade hätte.</summary>
	public DragDropEffects AblageWirkung { get; set; }
}

/// <summary>Die benannten Zeigerformen.</summary>
public enum CursorArt
{
	Standard, Text, Zeigen, Warten, BeschaeftigtWarten, Fadenkreuz, Hilfe, Verboten, Bewegen,
	ResizeNs, ResizeOw, ResizeNoSw, ResizeNwSo, Verborgen
}

/// <summary>Das Bild eines Zeigers, vormultipliziertes ARGB zeilenweise.</summary>
public sealed class Cursorbild
{
	/// <summary>Übernimmt eine Kopie der Pixel.</summary>
	public Cursorbild(int pixelWidth, int pixelHeight, uint[] pixels)
	{
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelWidth);
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelHeight);
		ArgumentNullException.ThrowIfNull(pixels);
		if (pixels.Length != (long)pixelWidth * pixelHeight)
			throw new ArgumentException("Die Zahl der Pixel passt nicht zur Größe.", nameof(pixels));
		PixelWidth = pixelWidth;
		PixelHeight = pixelHeight;
		Pixels = (uint[])pixels.Clone();
	}

	public int PixelWidth { get; }
	public int PixelHeight { get; }
	public uint[] Pixels { get; }
}

/// <summary>Ein Zeiger: eine benannte Form oder ein Bild mit benanntem Ersatz.</summary>
public sealed class Cursor
{
	/// <summary>Ein benannter Zeiger.</summary>
	public Cursor(CursorArt art) => Art = art;

	/// <summary>Ein Bild mit Hotspot; <paramref name="ersatz"/> gilt, wo das Bild nicht geht.</summary>
	public Cursor(Cursorbild bild, int hotspotX, int hotspotY, CursorArt ersatz)
	{
		ArgumentNullException.ThrowIfNull(bild);
		if ((uint)hotspotX >= (uint)bild.PixelWidth) throw new ArgumentOutOfRangeException(nameof(hotspotX));
		if ((uint)hotspotY >= (uint)bild.PixelHeight) throw new ArgumentOutOfRangeException(nameof(hotspotY));
		Bild = bild;
		HotspotX = hotspotX;
		HotspotY = hotspotY;
		Art = ersatz;
	}

	/// <summary>Die benannte Form, beim Bild der Ersatz.</summary>
	public CursorArt Art { get; }
	/// <summary>Das Bild, falls eines.</summary>
	public Cursorbild? Bild { get; }
	public int HotspotX { get; }
	public int HotspotY { get; }
}
