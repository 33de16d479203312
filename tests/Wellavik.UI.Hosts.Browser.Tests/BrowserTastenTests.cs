/*
 * Checks BrowserTasten.Taste at both ends of its key table and with values that are out of range,
 * fractional, negative or NaN, all of which must give Key.Unbekannt.
 */
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Browser.Tests;

public class BrowserTastenTests
{
    [Fact]
    public void Taste_ausserhalb_der_Tabelle_ist_unbekannt()
    {
        Assert.Equal((Key.Backspace, Key.IntlBackslash), (BrowserTasten.Taste(1), BrowserTasten.Taste(117)));
        foreach (var wert in new[] { 0, 119, 256, 1.5, -1, double.NaN })
            Assert.Equal(Key.Unbekannt, BrowserTasten.Taste(wert));
    }
}
