namespace Wellavik.UI.Hosts.Browser;

/// <summary>
/// Die festen Hostplätze einer Seite. Schließt ein Host alle Fenster, steht sein Platz
/// wieder frei. Höchstens so viele Hosts gleichzeitig wie Plätze.
/// </summary>
internal sealed class Hostplaetze
{
    private readonly BrowserHost?[] _hosts;

    public Hostplaetze(int anzahl)
    {
        _hosts = new BrowserHost?[anzahl];
    }

    /// <summary>
    /// Takes the lowest free slot and passes its number to the factory; throws when all slots are
    /// taken.
    /// </summary>
    public BrowserHost Erzeuge(Func<int, BrowserHost> fabrik)
    {
        var nummer = Array.IndexOf(_hosts, null);
        if (nummer < 0)
        {
            throw new InvalidOperationException($"Höchstens {_hosts.Length} Hosts je Seite.");
        }
        var host = fabrik(nummer);
        _hosts[nummer] = host;
        // The identity check keeps a stale callback from freeing a slot that a newer host has
        // reused.
        host.AlleGeschlossen = () =>
        {
            if (ReferenceEquals(_hosts[nummer], host))
            {
                _hosts[nummer] = null;
            }
        };
        return host;
    }

    /// <summary>
    /// The unsigned comparison also rejects negative numbers.
    /// </summary>
    public BrowserHost? Host(int nummer) => (uint)nummer < (uint)_hosts.Length ? _hosts[nummer] : null;
}
