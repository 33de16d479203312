using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Browser.Tests;

public class BrowserUebersetzerTests
{
    [Fact]
    public void LeseFarbe_liest_rgb_und_rgba_und_lehnt_Unlesbares_ab()
    {
        Assert.True(BrowserUebersetzer.LeseFarbe("rgb(0, 120, 212)", out var farbe));
        Assert.Equal(Color.FromRgb(0, 120, 212), farbe);
        Assert.True(BrowserUebersetzer.LeseFarbe("rgba(51, 102, 153, 0.5)", out farbe));
        Assert.Equal(Color.FromRgb(51, 102, 153), farbe);
        foreach (var falsch in new[] { null, "", "AccentColor", "rgb(300, 0, 0)", "rgb(1, 2)", "rgb(NaN, 0, 0)", "hsl(0, 0%, 0%)" })
            Assert.False(BrowserUebersetzer.LeseFarbe(falsch, out _));
    }
}
