// Stand-in for the Wellavik.UI framework core: holds only what the browser host and its example call.

namespace Wellavik.UI.Media;

/// <summary>Eine Farbe aus Deckkraft, Rot, Grün und Blau.</summary>
public readonly record struct Color(byte A, byte R, byte G, byte B)
{
	/// <summary>Eine deckende Farbe aus Rot, Grün und Blau.</summary>
	public static Color FromRgb(byte r, byte g, byte b) => new(255, r, g, b);
}

/// <summary>Ein Punkt in Layoutpixeln.</summary>
public readonly record struct Point(double X, double Y);

/// <summary>Eine Größe in Layoutpixeln.</summary>
public readonly record struct Size(double Width, double Height);

/// <summary>Ein Rechteck aus Ecke, Breite und Höhe.</summary>
public readonly record struct Rect(double X, double Y, double Width, double Height);

/// <summary>Die Stärken der vier Ränder.</summary>
public readonly record struct Thickness(double Left, double Top, double Right, double Bottom);
