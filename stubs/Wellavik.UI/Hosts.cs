// Stand-in for the Wellavik.UI framework core: holds only what the browser host and its example call.

namespace Wellavik.UI.Hosts;

/// <summary>Die festen Texte, die ein Host selbst ansagt.</summary>
public enum Standardtext { TabelleErsatz }

/// <summary>Liefert die festen Texte.</summary>
public static class Standardtexte
{
	/// <summary>Der Text zu einem festen Text.</summary>
	public static string Text(Standardtext text) => text switch
	{
		Standardtext.TabelleErsatz => "Tabelle",
		_ => throw new ArgumentOutOfRangeException(nameof(text))
	};
}
