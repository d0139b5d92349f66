/*
 * Checks two rules of the AI beautify asset store, each test on its own fresh temp root.
 * Committing a prepared temp page folder replaces the page folder whole but keeps the page's
 * result JSON. Releasing a page image refuses a name that would lead outside the store root.
 * Dispose deletes the temp root and everything in it.
 */
using System.IO;
using Brireria.Core.AiBeautify.Asset;
using Xunit;

namespace Brireria.Tests.AiBeautify;

/// <summary>
/// AiBeautifyAssetStore on a temp root.
/// </summary>
public class AiBeautifyAssetStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "brireria-assets-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void CommitTempPageDir_ReplacesThePage_KeepingItsResultJson()
    {
        var store = new AiBeautifyAssetStore(_root);
        store.WriteResultJson("pl", "pg", "{\"layers\":[]}");
        File.WriteAllText(Path.Combine(store.PageDir("pl", "pg"), "old.png"), "old");
        // No temp folder has been prepared yet, so the commit reports false.
        Assert.False(store.CommitTempPageDir("pl", "pg"));

        var temp = store.PrepareTempPageDir("pl", "pg");
        File.WriteAllText(Path.Combine(temp, "index.html"), "<html/>");
        Assert.True(store.CommitTempPageDir("pl", "pg", 1, 0));

        Assert.Equal("<html/>", File.ReadAllText(store.IndexHtmlPath("pl", "pg")));
        Assert.Equal("{\"layers\":[]}", File.ReadAllText(store.ResultJsonPath("pl", "pg")));
        Assert.False(File.Exists(Path.Combine(store.PageDir("pl", "pg"), "old.png")));
        Assert.False(Directory.Exists(temp));
        Assert.False(Directory.Exists(store.PageDir("pl", "pg") + ".bak"));
    }

    [Fact]
    public void ReleasePageImage_RefusesAPathOutsideItsRoot()
    {
        var store = new AiBeautifyAssetStore(Path.Combine(_root, "store"));
        var outside = Path.Combine(_root, "keep.png");
        File.WriteAllText(outside, "x");

        // The name's parent steps point outside the store folder. The call must throw, and
        // keep.png must still exist afterwards.
        Assert.Throws<ArgumentException>(() => store.ReleasePageImageIfOrphan("../../keep", 0));
        Assert.True(File.Exists(outside));
    }
}
