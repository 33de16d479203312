// Stand-in for the Wellavik.UI framework core: holds only what the browser host and its example call.

using System.Runtime.CompilerServices;

namespace Wellavik.UI.Reaktiv;

/// <summary>Der Rahmen, in dem Signale laufen, und die Buchführung gemeldeter Ausnahmen.</summary>
public static class SignalArgs
{
	private static readonly ConditionalWeakTable<Exception, object> Gemeldet = new();
	private static readonly object Marke = new();

	/// <summary>Betritt einen Signalrahmen; der Stand-in führt keinen, da nichts hier ihn liest.</summary>
	public static void Betrete() { }

	/// <summary>Verlässt einen Signalrahmen.</summary>
	public static void Verlasse() { }

	/// <summary>True, wenn die Ausnahme schon gemeldet war; sonst wird sie als gemeldet vermerkt.</summary>
	public static bool MeldeEinmal(Exception e)
	{
		ArgumentNullException.ThrowIfNull(e);
		return !Gemeldet.TryAdd(e, Marke);
	}

	/// <summary>Vermerkt die unbehandelte Ausnahme als gemeldet.</summary>
	public static void MerkeUnbehandelt(Exception e)
	{
		ArgumentNullException.ThrowIfNull(e);
		Gemeldet.TryAdd(e, Marke);
	}
}
