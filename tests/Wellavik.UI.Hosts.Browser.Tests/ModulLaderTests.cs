/*
 * Covers ModulLader's single shared load: concurrent callers wait on one call of the loading
 * function, a failed load can be retried, and once loaded only the same path or null is accepted.
 */
namespace Wellavik.UI.Hosts.Browser.Tests;

public class ModulLaderTests
{
    [Fact]
    public async Task Gleichzeitige_Aufrufer_teilen_ein_Laden()
    {
        var pfade = new List<string>();
        var fertig = new TaskCompletionSource();
        var lader = new ModulLader(p => { pfade.Add(p); return fertig.Task; }, "std");
        // Both calls start before the load finishes, yet the function records a single path; null
        // stands for the default std.
        var a = lader.LadeAsync(null);
        var b = lader.LadeAsync(null);
        fertig.SetResult();
        await Task.WhenAll(a, b);
        Assert.Equal(["std"], pfade);
    }

    [Fact]
    public async Task Fehlgeschlagenes_Laden_laesst_sich_wiederholen()
    {
        var n = 0;
        // The first call fails and the second succeeds, so n ends at 2.
        var lader = new ModulLader(_ => ++n == 1 ? Task.FromException(new IOException()) : Task.CompletedTask, "std");
        await Assert.ThrowsAsync<IOException>(() => lader.LadeAsync(null));
        await lader.LadeAsync(null);
        Assert.Equal(2, n);
    }

    [Fact]
    public async Task Anderer_Pfad_nach_dem_Laden_wirft()
    {
        var lader = new ModulLader(_ => Task.CompletedTask, "std");
        await lader.LadeAsync("a");
        // After loading a, the path b throws, while a again and null both pass.
        await Assert.ThrowsAsync<InvalidOperationException>(() => lader.LadeAsync("b"));
        await lader.LadeAsync("a");
        await lader.LadeAsync(null);
    }
}
