using Brireria.Base.Utils.Helper;
using Xunit;

namespace Brireria.Tests.UtilsHelper;

/// <summary>
/// Settings kept between runs: SharePreference writes its JSON file under the data folder, and a
/// new instance (as after a restart) reads it back. SetValue saves through TaskAsyncHelper.RunAsync,
/// whose path names WPF's DispatcherPriority, so these use SetValueSync.
/// </summary>
[Collection(DataDirCollection.Name)]
public class SharePreferenceTests(DataDirFixture dataDir)
{
    [Fact]
    public void SettingsKeptBetweenRuns_NewInstanceReadsBackWhatTheLastOneSet()
    {
        var fileName = $"sp-{Guid.NewGuid():N}.json";
        var preference = SharePreference.GetInstance(fileName);
        preference.SetValueSync("LastDeviceSn", "BZSA07313J0350000997");
        preference.SetValueSync("Theme", "Dark");

        Assert.True(File.Exists(Path.Combine(dataDir.Folder, "SpConfig", fileName)));
        var nextRun = new NextRun(fileName);
        Assert.Equal("BZSA07313J0350000997", nextRun.GetValue("LastDeviceSn"));
        Assert.Equal("Dark", nextRun.GetValue("Theme"));
        Assert.Equal(string.Empty, nextRun.GetValue("Missing"));
    }

    [Fact]
    public void SettingsKeptBetweenRuns_UnreadableFileStartsEmptyAndIsRewrittenOnSave()
    {
        var fileName = $"sp-{Guid.NewGuid():N}.json";
        Directory.CreateDirectory(Path.Combine(dataDir.Folder, "SpConfig"));
        File.WriteAllText(Path.Combine(dataDir.Folder, "SpConfig", fileName), "{ not json");

        var preference = new NextRun(fileName);
        Assert.Empty(preference.GetAllKeyValue());
        preference.SetValueSync("Theme", "Light");

        Assert.Equal("Light", new NextRun(fileName).GetValue("Theme"));
    }

    private sealed class NextRun(string fileName) : SharePreference(fileName);
}
