/*
 * Exercises PlayListService against the shared SQLite file. Each test saves a fresh program with
 * AddProgram, changes it through one service call, and reloads it with GetPlayListDataByUuid to
 * see what was actually stored. Pages carry one window each, so copies can be checked at page,
 * window and widget level. The last test checks FoldPageLayoutFactory's split arithmetic without
 * the store.
 */
using System.IO;
using BLL.Program;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Bll.Program;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Config;
using Xunit;

namespace Brireria.Tests.Program;

/// <summary>
/// Program pages and programs through PlayListService over SQLite. The service reaches the store
/// through singletons that keep the database path of their first use, so these tests share the
/// DataDir collection's one folder and tell their rows apart by fresh uuids and names.
/// CreateDefaultPlayList and AddNewPage look up resource strings (WPF) on every call: traced.
/// </summary>
[Collection(DataDirCollection.Name)]
public class PlayListServiceTests
{
    private static PlayListService Service => PlayListService.Instance;

    /// <summary>
    /// Runs before each test so the tables exist whichever test runs first.
    /// </summary>
    public PlayListServiceTests()
    {
        SqliteDataBase.CreateSchema(CommonFolderHelper.DataBasePath);
    }

    private static SceneData Page(string name, params WidgetData[] widgets)
    {
        var container = new WidgetContainerData { Uuid = Guid.NewGuid() };
        foreach (var widget in widgets)
        {
            container.Contents.Widgets.Add(widget);
        }
        var page = new SceneData { Uuid = Guid.NewGuid(), Name = name, Duration = 10000, RepeatCount = 1, Page = new PageData { Name = name } };
        page.Page.WidgetContainers.Add(container);
        return page;
    }

    /// <summary>
    /// By default a PICTURE_GROUP widget with no source, so there is nothing on disk to copy.
    /// </summary>
    private static WidgetData Widget(string type = "PICTURE_GROUP", string source = null) =>
        new() { Uuid = Guid.NewGuid(), Type = type, OriginalDataSource = source };

    private static PlayListData AddProgram(params SceneData[] pages)
    {
        var program = new PlayListData { Uuid = Guid.NewGuid().ToString(), Name = "p-" + Guid.NewGuid().ToString("N"), Width = 1920, Height = 1080, ProgramType = ProgramType.Normal };
        foreach (var page in pages)
        {
            program.SceneItems.Add(page);
        }
        Assert.True(Service.AddPlayList(program));
        return program;
    }

    /// <summary>
    /// Reads the order from a fresh load, not from the object that was saved.
    /// </summary>
    private static List<string> PageNames(string uuid) => Service.GetPlayListDataByUuid(uuid).SceneItems.Select(x => x.Page.Name).ToList();

    [Fact]
    public void ProgramPages_CopyRenameReorderDelete_AreReadBackFromTheStore()
    {
        var a = Page("A", Widget());
        var program = AddProgram(a, Page("B"), Page("C"));
        var pageUuid = Guid.Empty;

        // pageUuid comes back through ref as the new page's uuid, and the copy is appended after
        // the last page.
        Assert.True(Service.CopyPage(a.Uuid, "A2", program.Uuid, ref pageUuid));
        var stored = Service.GetPlayListDataByUuid(program.Uuid);
        var copy = stored.SceneItems.Last();
        Assert.Equal(new[] { "A", "B", "C", "A2" }, stored.SceneItems.Select(x => x.Page.Name));
        Assert.Equal(pageUuid, copy.Uuid);
        Assert.NotEqual(a.Uuid, copy.Uuid);
        // The copy gets new uuids at every level: page, window and widget.
        Assert.NotEqual(a.Page.WidgetContainers[0].Uuid, copy.Page.WidgetContainers[0].Uuid);
        Assert.NotEqual(a.Page.WidgetContainers[0].Contents.Widgets[0].Uuid, copy.Page.WidgetContainers[0].Contents.Widgets[0].Uuid);

        Assert.True(Service.UpdatePageName(program.Uuid, pageUuid, "A2", "D"));
        Assert.True(Service.CheckPageNameIsExists(program.Uuid, "D"));
        Assert.False(Service.CheckPageNameIsExists(program.Uuid, "A2"));

        // The ids come from the earlier load, so in order they are A, B, C and the copy now named
        // D.
        var ids = stored.SceneItems.Select(x => x.Uuid).ToList();
        // Reordering to D, C, A also leaves B out of the stored program.
        Assert.True(Service.RefreshProgramPage(program.Uuid, new List<Guid> { ids[3], ids[2], ids[0] }));
        Assert.Equal(new[] { "D", "C", "A" }, PageNames(program.Uuid));
        // A list holding an unknown uuid is refused as a whole, and the stored order stays
        // unchanged.
        Assert.False(Service.RefreshProgramPage(program.Uuid, new List<Guid> { ids[0], Guid.NewGuid() }));
        Assert.Equal(new[] { "D", "C", "A" }, PageNames(program.Uuid));

        Assert.True(Service.DeletePage(ids[2], program.Uuid));
        Assert.Equal(new[] { "D", "A" }, PageNames(program.Uuid));
        // Deleting C a second time fails because the page is already gone.
        Assert.False(Service.DeletePage(ids[2], program.Uuid));
    }

    [Fact]
    public void CopyProgram_GivesEveryIdANewValue_AndDuplicatesAnAndroidPackage()
    {
        // The package gets its own temp folder because its copy is written beside it; the finally
        // block removes both.
        var folder = Directory.CreateTempSubdirectory("brireria-apk-").FullName;
        try
        {
            var apk = Path.Combine(folder, "app.apk");
            File.WriteAllText(apk, "apk");
            var program = AddProgram(Page("A", Widget(nameof(MediaTypeEnum.Android), apk), Widget()));
            var copy = Service.GetPlayListDataByUuid(program.Uuid);
            // The copy starts from a loaded program under a new name, and CopyPlayList hands back
            // the new ids through ref.
            copy.Name += "-copy";

            Assert.True(Service.CopyPlayList(ref copy));

            var stored = Service.GetPlayListDataByUuid(copy.Uuid);
            Assert.NotEqual(program.Uuid, stored.Uuid);
            Assert.Equal(program.Name + "-copy", stored.Name);
            var (source, copied) = (program.SceneItems[0], stored.SceneItems[0]);
            Assert.NotEqual(source.Uuid, copied.Uuid);
            Assert.NotEqual(source.Page.WidgetContainers[0].Uuid, copied.Page.WidgetContainers[0].Uuid);
            var android = copied.Page.WidgetContainers[0].Contents.Widgets[0];
            // The Android package is duplicated next to the source as the new widget's uuid plus
            // .apk, with the same content.
            Assert.Equal(Path.Combine(folder, android.Uuid + ".apk"), android.OriginalDataSource);
            Assert.Equal("apk", File.ReadAllText(android.OriginalDataSource));
            // The source program is still stored after the copy.
            Assert.NotNull(Service.GetPlayListDataByUuid(program.Uuid));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void NameChecks_AndFoldEditMode_OfAProgram()
    {
        var program = AddProgram(Page("A"));
        var jt = new JtPlayListData { Uuid = Guid.NewGuid().ToString(), Name = program.Name + "-jt", ProgramType = ProgramType.JT, JTProgramId = 1 };
        Assert.True(Service.AddPlayList(jt));

        Assert.True(Service.CheckProgramNameIsExists(program.Name));
        Assert.True(Service.CheckProgramNameIsExists(jt.Name));
        // Names compare case-sensitively, so the upper-cased name is not found.
        Assert.False(Service.CheckProgramNameIsExists(program.Name.ToUpperInvariant()));
        Assert.True(Service.CheckProgramNameIsExists(ProgramType.Normal, program.Name));
        // With a type given, only programs of that type count, so the JT program's name does not
        // clash for a Normal one.
        Assert.False(Service.CheckProgramNameIsExists(ProgramType.Normal, jt.Name));

        // The JT program has no pages and counts as empty; the Normal one has a page, even though
        // its window is empty.
        Assert.True(Service.CheckProgramIsNull(jt.Uuid));
        Assert.False(Service.CheckProgramIsNull(program.Uuid));

        Assert.True(Service.ApplyFoldEditMode(program.Uuid, (int)FoldEditMode.TwoFold));
        Assert.Equal((int)FoldEditMode.TwoFold, Service.GetPlayListDataByUuid(program.Uuid).FoldEditMode);
        // An unknown program uuid returns false instead of storing a mode.
        Assert.False(Service.ApplyFoldEditMode(Guid.NewGuid().ToString(), (int)FoldEditMode.ThreeFold));

        Assert.True(Service.DeletePlayList(program.Uuid));
        Assert.Null(Service.GetPlayListDataByUuid(program.Uuid));
        // After deletion the program can't be loaded and its name is free again.
        Assert.False(Service.CheckProgramNameIsExists(program.Name));
    }

    [Fact]
    public void FoldPage_SplitsTheScreenWithoutAGap()
    {
        var two = FoldPageLayoutFactory.Create(FoldEditMode.TwoFold, 1920, 1081);
        // Two-fold cuts the height: 1081 gives 540 at y 0 and the remaining 541 at y 540, so no
        // row is lost.
        Assert.Equal(new[] { ("0", "0", "1920", "540"), ("0", "540", "1920", "541") },
            two.Select(c => (c.Layout.x, c.Layout.y, c.Layout.width, c.Layout.height)));
        var three = FoldPageLayoutFactory.Create(FoldEditMode.ThreeFold, 1081, 720);
        // Three-fold here makes two side-by-side windows: width 1081 gives 540 at x 0 and 541 at x
        // 540.
        Assert.Equal(new[] { ("0", "0", "540", "720"), ("540", "0", "541", "720") },
            three.Select(c => (c.Layout.x, c.Layout.y, c.Layout.width, c.Layout.height)));
        Assert.Equal(new[] { "FoldContainer1", "FoldContainer2" }, three.Select(c => c.Name));
        Assert.Empty(FoldPageLayoutFactory.Create(FoldEditMode.NotFold, 1920, 1080));
    }
}
