// Stand-in for the Wellavik.UI framework core: holds only what the browser host and its example call.

using System.Runtime.CompilerServices;

namespace Wellavik.UI.Reaktiv;

/// <summary>Der Rahmen, in dem Signale laufen, und die Buchführung gemeldeter Ausnahmen.</summary>
public static class SignalArgs
{
	private static readonly ConditionalWeakTable<Exception, object> Gemeldet = new();
	private static readonly object Marke = new();
	[ThreadStatic] private static int _tiefe;
	[ThreadStatic] private static Exception? _unbehandelt;

	/// <summary>Betritt einen Signalrahmen.</summary>
	public static void Betrete() => _tiefe++;

	/// <summary>Verlässt einen Signalrahmen.</summary>
	public static void Verlasse()
	{
		if (_tiefe > 0) _tiefe--;
	}

	/// <summary>True, wenn die Ausnahme schon gemeldet war; sonst wird sie als gemeldet vermerkt.</summary>
	public static bool MeldeEinmal(Exception e)
	{
		ArgumentNullException.ThrowIfNull(e);
		return !Gemeldet.TryAdd(e, Marke);
	}

	/// <summary>Vermerkt die Ausnahme als gemeldet und merkt sie als letzte unbehandelte des Fadens.</summary>
	public static void MerkeUnbehandelt(Exception e)
	{
		ArgumentNullException.ThrowIfNull(e);
		Gemeldet.TryAdd(e, Marke);
		_unbehandelt = e;
	}
}
