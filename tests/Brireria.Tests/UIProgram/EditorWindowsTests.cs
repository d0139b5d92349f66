/*
 * Drives editor services without their WPF windows, against local services started per test or the
 * SQLite data folder. Several tests change process-wide state (the cloud URL environment variable,
 * the signed-in cloud user, PlayListService's device model) and put it back themselves. Device
 * imports run in ProgramImportFromDeviceTaskManager and report only through per-task handlers, so
 * the test turns the first end state into an awaited result.
 */
using AiServiceStandIn;
using BLL.Program;
using Brireria.BLL.Cloud.Login;
using Brireria.Core.Program.JtProgram;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.ProgramImport;
using Brireria.Core.ProgramImport.Model;
using Brireria.Tests.DeviceServices;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.UI.Cloud.AIAgent;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.ViewModel.BottomTab;
using Brireria.UI.Program.ViewModel.PartialUpdate;
using Brireria.UI.Program.ViewModel.AiResize;
using Config;
using DeviceStandIn;
using Xunit;

namespace Brireria.Tests.UIProgram;

/// <summary>
/// What the editor's windows and managers do below their WPF views: the AI agent's picture, the
/// import from a device, the JT protocol and the AI resize. The windows themselves are traced.
/// </summary>
[Collection(DataDirCollection.Name)]
public class EditorWindowsTests
{
    [Fact]
    public async Task AiAgent_PictureFromThePrompt_NeedsTheCloudSignIn()
    {
        await using var cloud = await StandInAiService.StartAsync(port: 0);
        Environment.SetEnvironmentVariable(CommonUrl.CloudUrlVariable, cloud.BaseUrl);
        try
        {
            var service = new AiAgentService();
            // The same request fails before SignInAsync and succeeds after it, so sign-in alone
            // decides the result.
            Assert.False((await service.GenerateImageAsync("sea", 64, 32, default)).IsSuccess);
            Assert.True(await new CloudLoginBLL().SignInAsync("tester"));
            Assert.True((await service.GenerateImageAsync("sea", 64, 32, default)).IsSuccess);
        }
        finally
        {
            // Both are process-wide, so they are cleared here or a later test would start signed
            // in against a closed service.
            CommonAppConfig.CloudUserInfo = null;
            Environment.SetEnvironmentVariable(CommonUrl.CloudUrlVariable, null);
        }
    }

    [Fact]
    public async Task ImportFromDevice_TaskFindsTheProgramOnTheStandIn_OrFailsWithItsCode()
    {
        // The import writes play list rows to SQLite, so the schema must exist first.
        Brireria.Base.DB.DAL.DapperData.SqliteDataBase.CreateSchema(CommonFolderHelper.DataBasePath);
        var settings = new StandInSettings();
        await using var standIn = await StandInDevice.StartAsync(settings);
        var manager = new ProgramImportFromDeviceTaskManager();

        async Task<ProgramImportFromDeviceTask> Import(string deviceProgramId)
        {
            var playList = new PlayListData { Uuid = Guid.NewGuid().ToString(), Name = "import-" + deviceProgramId, Width = 1920, Height = 1080 };
            Assert.True(PlayListService.Instance.AddPlayList(playList));
            var task = new ProgramImportFromDeviceTask(StandIn.Device(settings), deviceProgramId, playList);
            var ended = new TaskCompletionSource<ProgramImportFromDeviceTask>();
            // A status above RUNNING is taken as an end state; TrySetResult ignores any later
            // event for the same task.
            manager.AddTaskEventHandler(task.TaskId, (_, t) => { if (t.Status > ProgramImportFromDeviceTaskStatus.RUNNING) ended.TrySetResult(t); });
            // The handler is registered before AddTask so no early status change is missed; the
            // returned task is discarded.
            _ = manager.AddTask(task);
            Assert.Same(task, manager.FindTask(playList.Uuid));
            // The bounded wait makes a stuck import fail the test instead of hanging it.
            return await ended.Task.WaitAsync(StandIn.Wait);
        }

        var done = await Import("standin-program-1");
        Assert.Equal(ProgramImportFromDeviceTaskStatus.COMPLETE, done.Status);
        var stored = PlayListService.Instance.GetPlayListDataByUuid(done.ProgramListData.Uuid);
        // A completed import stores the device serial, the program id and ImportTaskStatus 2; a
        // failed one, below, stores 3.
        Assert.Equal((settings.Sn, "standin-program-1", 2), (stored.ImportBySn, stored.ProgramId, stored.ImportTaskStatus));

        var failed = await Import("not-on-device");
        // An id the device lacks ends in FAIL with FailCode set to ProgramNotFound.
        Assert.Equal((ProgramImportFromDeviceTaskStatus.FAIL, (int)ProgramImportFromDeviceFailCode.ProgramNotFound), (failed.Status, failed.FailCode.Value));
        Assert.Equal(3, PlayListService.Instance.GetPlayListDataByUuid(failed.ProgramListData.Uuid).ImportTaskStatus);
    }

    [Fact]
    public void JtProtocol_PagesWidgetsAndSize()
    {
        var page = new PageData();
        // On the 192 by 48 program, 50% by 100% becomes the 96 by 48 area on the img line; the
        // rich text keeps its pixel layout and its Name ends the txt line.
        page.Widgets.Add(new WidgetData { Type = nameof(MediaTypeEnum.PICTURE), DataSource = "a.png", Layout = new Layout { x = "0", y = "0", width = "50%", height = "100%" } });
        page.Widgets.Add(new WidgetData { Type = nameof(MediaTypeEnum.RICH_TEXT), Name = "slow", Layout = new Layout { x = "96", y = "0", width = "96", height = "48" } });
        // Durations in milliseconds appear as seconds first on each param line, 8000 as 8 and 5000
        // as 5; the empty second page gets only a param line.
        var playList = new PlayListData { SceneItems = { new SceneData { Page = page, Duration = 8000 }, new SceneData { Page = new PageData(), Duration = 5000 } } };
        var program = new JtProgram(192, 48);

        Assert.Equal(JtTranslatorCode.Success, program.ToTrafficModel(playList));
        Assert.Equal("[all]\r\nitems=2\r\n[item1]\r\nparam=8,1,1,1,0,5,1\r\nimg=0,0,96,48\r\nfile=a.png\r\ntxt=96,0,96,48,slow\r\n[item2]\r\nparam=5,1,1,1,0,5,1\r\ninfo=192,48",
            program.ToTrafficProtocol());
        page.Widgets.Add(new WidgetData { Type = nameof(MediaTypeEnum.VIDEO) });
        Assert.Equal(JtTranslatorCode.UnsupportedWidget, new JtProgram(192, 48).ToTrafficModel(playList));
    }

    [Fact]
    public void AiResize_TemplateOfAnotherSize_OfferedUntilAnEdit_ThenFittedAndCentred()
    {
        var resize = new AiResizeViewModel();
        resize.AttachUi();
        resize.OnTemplateApplied(0, 100, 100, 200, 100, "{}");
        // While hiding is suppressed, a plain canvas edit leaves the resize button offered; an
        // edit passed true hides it.
        resize.BeginSuppressCanvasEditHide();
        resize.OnCanvasEdited();
        Assert.True(resize.IsButtonVisible);
        resize.OnCanvasEdited(true);
        Assert.False(resize.IsButtonVisible);

        var template = new WidgetData { Layout = new Layout { x = "0%", y = "0%", width = "100%", height = "100%" } };
        var scene = new SceneData { Page = new PageData() };
        scene.Page.Widgets.Add(template);
        // A 100 by 100 template fitted to a 200 by 100 page is expected to keep its size and sit
        // (200 - 100) / 2 = 50 from the left, at y 0.
        AiResizeViewModel.FitPage(scene, 100, 100, 200, 100);
        Assert.Equal(("50", "0", "100", "100"), (template.Layout.x, template.Layout.y, template.Layout.width, template.Layout.height));
    }

    [Fact]
    public void AddMediaAndWidget_WidgetDataManagerMakesAndKeepsThem_AiFlagKeptByTheLibrary_TextFontFitsItsArea()
    {
        Brireria.Base.DB.DAL.DapperData.SqliteDataBase.CreateSchema(CommonFolderHelper.DataBasePath);
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
        File.WriteAllText(file, "video");
        var imported = Assert.Single(MediaListControlViewModel.ImportFiles([file]));
        // The AI flag is saved to MediaStore and read back by a fresh library refresh, so the
        // widget below is built from the stored item.
        imported.IsAiGenerated = true;
        Assert.True(MediaStoreManager.GetInstance().UpdateMediaStore(imported));
        var library = new MediaListControlViewModel();
        library.OnRefreshList();
        var store = library.MediaItems.Single(x => x.ItemData.Uuid == imported.Uuid).ItemData;
        File.Delete(file);

        var manager = WidgetDataManager.Instance;
        // The widget's Type follows the media and AiGenerated copies the item's flag; the manager
        // then holds it under its Uuid string.
        var video = manager.CreateWidgetData(new DragWidgetItem<WidgetMediaStore>(WidgetTabType.Media, store));
        Assert.Equal((MediaTypeEnum.VIDEO.ToString(), true), (video.Type, video.AiGenerated));
        Assert.Same(video, manager.GetWidgetData(video.Uuid.ToString()));

        var item = new DragWidgetItem<DragItemData>(WidgetTabType.Widget, new DragItemData { MediaType = MediaType.TextLink, Name = "hello" });
        // A TextLink on 1920 by 1080 is expected to get a 1920 by 216 area and single-line text at
        // font size 108.
        var size = manager.GetWidgetWidthAndHeight(MediaType.TextLink, 1920, 1080);
        var text = manager.CreateWidgetData(item, 1080, ProgramType.PLAYLIST, size.Item2);
        Assert.Equal(((1920, 216), true, 108), (size, text.singleLine, text.GetMetadata<RichTextInfo>().Content.TextAttributes[0].TextInfo.Font.Size));
        // Setting only the layout height to 40 makes the font size 40.
        manager.UpdateMetaData(text, new Layout { height = "40" });
        Assert.Equal(40, text.GetMetadata<RichTextInfo>().Content.TextAttributes[0].TextInfo.Font.Size);
    }

    [Fact]
    public async Task PartialUpdate_ListsTheSelectedDevicesFiles_CountsTheChecked()
    {
        var settings = new StandInSettings();
        await using var standIn = await StandInDevice.StartAsync(settings);
        standIn.State.Set("traffic/partialupdate/fileNames", System.Text.Json.Nodes.JsonNode.Parse("""["part-1.zip", "part-2.zip"]"""));
        PlayListService.Instance.SetDeviceModel(StandIn.Device(settings));
        var dialog = new PartialUpdateViewModel();
        var deadline = DateTime.UtcNow + StandIn.Wait;
        // Items are filled in the background after construction, so the test polls every 50 ms
        // until both names arrive or StandIn.Wait runs out.
        while (dialog.Items.Count < 2 && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
        }
        // The shared device model is cleared before any assertion, so a failing one cannot leave
        // it set for later tests.
        PlayListService.Instance.DeviceModel = null;
        Assert.Equal(["part-1.zip", "part-2.zip"], dialog.Items.Select(i => i.Name));
        dialog.Items[1].IsChecked = true;
        Assert.Equal(1, dialog.GetCheckedCount());
    }
}
