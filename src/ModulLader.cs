/*
 * Starts one module load through the supplied delegate, and every call awaits that same task. A
 * conflicting path throws, and a failed load is forgotten so that a later call starts it again.
 */
namespace Wellavik.UI.Hosts.Browser;

internal sealed class ModulLader
{
	public ModulLader(Func<string, Task> lade, string standard)
	{
		_lade = lade;
		_standard = standard;
	}

	/// <summary>Das einmal gewählte Modul gehört zur <c>Programm</c>-Einstiegsstelle.</summary>
	public async Task LadeAsync(string? modulpfad)
	{
		var laden = _laden;
		if (laden is null)
		{
			_pfad = modulpfad ?? _standard;
			laden = _laden = _lade(_pfad);
		}
		else if (modulpfad is not null && modulpfad != _pfad)
		{
			// A null path joins the existing load; only a different non-null path is refused.
			throw new InvalidOperationException(
				$"Das Modul ist schon von \"{_pfad}\" geladen, nicht von \"{modulpfad}\".");
		}
		try
		{
			await laden;
		}
		catch
		{
			// The field is cleared only if no other call has already replaced the failed task.
			if (ReferenceEquals(_laden, laden)) _laden = null;
			throw;
		}
	}

	private Func<string, Task> _lade;
	private string _standard;
	private Task? _laden;
	private string? _pfad;
}
