// Stand-in for the Wellavik.UI framework core: holds only what the browser host and its example call.

using Wellavik.UI.Media;

namespace Wellavik.UI.Themes;

/// <summary>Die Darstellung, die das System vorgibt; <c>Schriftersatz</c> ist die Schrift für
/// fehlende Zeichen, null ohne.</summary>
public sealed record SystemDarstellung(Color Akzent, bool Dunkel, bool Kontrast, string Systemschrift,
	string? Schriftersatz, bool BewegungReduziert);
