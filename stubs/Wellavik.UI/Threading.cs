// Stand-in for the Wellavik.UI framework core: holds only what the browser host and its example call.

namespace Wellavik.UI.Threading;

/// <summary>Die Dringlichkeit einer Arbeit im Dispatcher.</summary>
public enum DispatcherPrioritaet { Hintergrund, Normal, Hoch }

/// <summary>Die Warteschlange eines Fadens: gepostete Arbeit wartet, bis der Host sie abarbeitet,
/// und weckt ihn über den Aufwecker.</summary>
public sealed class Dispatcher
{
	[ThreadStatic] private static Dispatcher? _aktuell;

	private readonly Queue<Action>[] _schlangen = [new(), new(), new()];
	private readonly object _sperre = new();
	private Action? _aufwecker;

	/// <summary>Legt den Dispatcher an; er wird der des erzeugenden Fadens.</summary>
	public Dispatcher() => _aktuell = this;

	/// <summary>Der Dispatcher des aufrufenden Fadens, falls einer.</summary>
	public static Dispatcher? Aktuell => _aktuell;

	/// <summary>Setzt, was gerufen wird, sobald Arbeit wartet.</summary>
	public void SetzeAufwecker(Action aufwecker)
	{
		ArgumentNullException.ThrowIfNull(aufwecker);
		lock (_sperre) _aufwecker = aufwecker;
	}

	/// <summary>Stellt Arbeit an und weckt den Host.</summary>
	public void Poste(Action arbeit, DispatcherPrioritaet prioritaet = DispatcherPrioritaet.Normal)
	{
		ArgumentNullException.ThrowIfNull(arbeit);
		Action? aufwecker;
		lock (_sperre)
		{
			_schlangen[Stufe(prioritaet)].Enqueue(arbeit);
			aufwecker = _aufwecker;
		}
		aufwecker?.Invoke();
	}

	/// <summary>Führt die Arbeit aus, die beim Aufruf wartet und mindestens so dringend ist —
	/// dringendere zuerst, gleich dringende in ihrer Folge. Was währenddessen gepostet wird,
	/// wartet auf den nächsten Aufruf.</summary>
	public void Abarbeiten(DispatcherPrioritaet mindestens)
	{
		var unten = Stufe(mindestens);
		Span<int> anzahl = stackalloc int[_schlangen.Length];
		lock (_sperre)
			for (var s = unten; s < _schlangen.Length; s++) anzahl[s] = _schlangen[s].Count;
		for (var s = _schlangen.Length - 1; s >= unten; s--)
		{
			for (; anzahl[s] > 0; anzahl[s]--)
			{
				Action arbeit;
				lock (_sperre) arbeit = _schlangen[s].Dequeue();
				try { arbeit(); }
				catch
				{
					// Die übrige Arbeit bleibt stehen; der Aufwecker sorgt für den nächsten Aufruf.
					Action? aufwecker;
					lock (_sperre) aufwecker = _aufwecker;
					aufwecker?.Invoke();
					throw;
				}
			}
		}
	}

	private int Stufe(DispatcherPrioritaet prioritaet) =>
		(uint)prioritaet < (uint)_schlangen.Length ? (int)prioritaet
			: throw new ArgumentOutOfRangeException(nameof(prioritaet));
}
