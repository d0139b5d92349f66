using System.Collections.Concurrent;
using System.IO;
using AiServiceStandIn;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.BLL.Cloud.Login;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;
using Brireria.Core.AiCommon.Api;
using Brireria.Core.AiCommon.Model;
using Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brireria.Tests.AiBeautify;

/// <summary>
/// AI beautify as the program joins it (AiBeautifyServices, cloud sign-in) against the AI service
/// stand-in on 127.0.0.1, with a temp data folder and database.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class AiBeautifyFlowTests : IAsyncLifetime
{
    private const string PlayList = "pl-1";
    private const string Page = "page-1";

    private readonly TempDataFolder _folder = new();
    /// <summary>
    /// Progress events are queued concurrently because the executor may raise them on other
    /// threads.
    /// </summary>
    private readonly ConcurrentQueue<AiBeautifyTaskProgressEvent> _events = new();
    private StandInAiService _cloud = null!;
    private string _image = null!;

    public async Task InitializeAsync()
    {
        _cloud = await StandInAiService.StartAsync(port: 0);
        Environment.SetEnvironmentVariable(CommonUrl.CloudUrlVariable, _cloud.BaseUrl);
        AiBeautifyServices.Init(TimeSpan.FromMilliseconds(5));
        AiBeautifyServices.Task!.ProgressChanged += _events.Enqueue;
        _image = Path.Combine(_folder.Path, "photo.png");
        // The downloaded copy of this image is later compared byte for byte against this file.
        File.WriteAllBytes(_image, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
        Assert.True(await new CloudLoginBLL().SignInAsync("tester"));
    }

    public async Task DisposeAsync()
    {
        CommonAppConfig.CloudUserInfo = null;
        Environment.SetEnvironmentVariable(CommonUrl.CloudUrlVariable, null);
        await _cloud.DisposeAsync();
        _folder.Dispose();
    }

    /// <summary>
    /// Two layers: an image layer that points at the temp file and a text layer. The style defaults
    /// to "auto".
    /// </summary>
    private AiBeautifySubmitRequest Request(string? styleId = "auto") => new()
    {
        PlayListUuid = PlayList,
        PageUuid = Page,
        CanvasWidth = 640,
        CanvasHeight = 320,
        StyleId = styleId,
        Nodes = new[]
        {
            new AiBeautifyLayer { Id = "img", Type = "image", Left = 10, Top = 20, Width = 200, Height = 100, Src = _image },
            new AiBeautifyLayer { Id = "txt", Type = "text", Left = 220, Top = 20, Width = 300, Height = 40, Text = "新品上市", Font = "Sans", FontSize = 32 },
        },
    };

    private static AiBeautifyPageEntity? Row() => new AiBeautifyPageRepository().Get(PlayList, Page);

    /// <summary>
    /// Built without a root, so the store uses its own default location, the same one the services
    /// write to.
    /// </summary>
    private static AiBeautifyAssetStore Assets() => new();

    /// <summary>A cloud task in the stand-in: submitted, and queried to the end when finished.</summary>
    private async Task<long> CloudTaskAsync(bool finished)
    {
        var gateway = new AiCommonGateway();
        var (polotno, _) = await new AiBeautifySubmitConverter().BuildPolotnoJsonAsync(Request(), CancellationToken.None);
        var submitted = await gateway.SubmitBeautifyAsync(polotno!, "UTC", "auto", null, null, CancellationToken.None);
        var id = submitted.Record!.Id;
        while (finished && (await gateway.GetHistoryStatusAsync(id, CancellationToken.None)).Record!.Status != AiCommonHistoryRecord.StatusCompleted)
        {
        }
        return id;
    }

    /// <summary>
    /// Seeds the page row directly, as an earlier run would have left it.
    /// </summary>
    private static void PutRow(BeautifyStatus status, long taskId) => new AiBeautifyPageRepository().Upsert(new AiBeautifyPageEntity
    {
        PlayListUuid = PlayList, PageUuid = Page, BeautifyStatus = status, TaskId = taskId.ToString(),
    });

    [Fact]
    public async Task Beautify_SubmitsToStandIn_LocalizesResult_RowReadyAndUnreadUntilViewed()
    {
        await AiBeautifyServices.Task!.SubmitAsync(Request());

        var kinds = _events.Select(e => e.Kind).ToList();
        Assert.Contains(AiBeautifyTaskProgressKind.Downloading, kinds);
        // Downloading events are left out when looking for the final kind, so Ready must be the
        // last of the remaining events.
        Assert.Equal(AiBeautifyTaskProgressKind.Ready, kinds.Last(k => k != AiBeautifyTaskProgressKind.Downloading));
        // Running events cover steps 0 to 3, in that order.
        Assert.Equal(new[] { 0, 1, 2, 3 }, _events.Where(e => e.Kind == AiBeautifyTaskProgressKind.Running).Select(e => e.StepIndex).Distinct());
        var row = Row()!;
        // A finished beautify leaves the row Ready and unread, and it can be reverted to the
        // original.
        Assert.Equal((BeautifyStatus.Ready, AiNotifyState.SucceededUnread, 1), (row.BeautifyStatus, row.AiNotifyState, row.CanRevertToOriginal));
        Assert.True(long.Parse(row.TaskId) > 0);

        // The result is in the asset store: the cloud's image downloaded by content, text restyled.
        var assets = Assets();
        Assert.True(File.Exists(assets.IndexHtmlPath(PlayList, Page)));
        Assert.True(File.Exists(assets.ResultJsonPath(PlayList, Page)));
        var layers = AiBeautifyServices.PageQuery!.LoadSubmitNodesFromLayers(PlayList, Page);
        Assert.StartsWith(assets.ImagesDir, layers[0].Src);
        Assert.Equal(File.ReadAllBytes(_image), File.ReadAllBytes(layers[0].Src!));
        Assert.Equal(("新品上市", "#C8102E"), (layers[1].Text, layers[1].Color));

        AiBeautifyServices.AiStatusFeed!.MarkAiPageViewed(PlayList, Page);
        // Viewing the page marks it read in the repository row and also in what the page query
        // returns.
        Assert.Equal(AiNotifyState.Read, Row()!.AiNotifyState);
        Assert.Equal(AiNotifyState.Read, AiBeautifyServices.PageQuery.GetPage(PlayList, Page)!.AiNotifyState);
    }

    [Fact]
    public async Task Cancel_RunningRebeautify_RestoresThePreviousResult_AndDeletesTheCloudTask()
    {
        var task = AiBeautifyServices.Task!;
        // The first submit finishes and leaves a result, which the cancelled re-beautify must
        // restore.
        await task.SubmitAsync(Request());
        Task? cancel = null;
        string? cancelledTaskId = null;
        task.ProgressChanged += e =>
        {
            // The cancel == null guard makes the still-attached handler act only once. At step 1
            // of the second run, it records that run's cloud task id and then starts the cancel.
            if (cancel == null && e.Kind == AiBeautifyTaskProgressKind.Running && e.StepIndex == 1)
            {
                cancelledTaskId = Row()!.TaskId;
                cancel = task.CancelAsync(PlayList, Page);
            }
        };

        await task.SubmitAsync(Request("business"));
        await cancel!;

        var row = Row()!;
        // The row is back to Ready with no task id, and the earlier result's index.html is still
        // there.
        Assert.Equal((BeautifyStatus.Ready, (string?)null, 1), (row.BeautifyStatus, row.TaskId, row.CanRevertToOriginal));
        Assert.True(File.Exists(Assets().IndexHtmlPath(PlayList, Page)));
        Assert.Contains(_events, e => e.Kind == AiBeautifyTaskProgressKind.Cancelled);
        var (record, error) = await new AiCommonGateway().GetHistoryStatusAsync(long.Parse(cancelledTaskId!), CancellationToken.None);
        Assert.Null(record);
        Assert.Equal(404, error!.Code);
    }

    [Fact]
    public async Task Rasterize_ReplacesReadyPageWithItsCapturedPageImage_AndReusesTheStoredImage()
    {
        await AiBeautifyServices.Task!.SubmitAsync(Request());
        var captures = 0;
        // The capture callback counts its calls and writes one small file per page.
        var rasterizer = new AiBeautifyRasterizer((pl, page, _) =>
        {
            captures++;
            var png = Path.Combine(_folder.Path, $"capture-{page}.png");
            File.WriteAllBytes(png, new byte[] { 9, 8, 7 });
            return png;
        });
        // Only the first scene's page has a beautify row. The second scene and the play list's
        // other fields must come back unchanged.
        var playList = JsonConvert.SerializeObject(new
        {
            uuid = PlayList,
            name = "demo",
            sceneItems = new object[]
            {
                new { uuid = Page, duration = 15000, page = new { widgets = new[] { new { type = "RICH_TEXT" } } } },
                new { uuid = "page-2", duration = 5000, page = new { widgets = new[] { new { type = "RICH_TEXT" } } } },
            },
        });

        var first = JObject.Parse(rasterizer.RasterizePlayListJson(playList, CancellationToken.None));
        var second = JObject.Parse(rasterizer.RasterizePlayListJson(playList, CancellationToken.None));

        // The second pass must reuse the stored page image, so the capture runs only once.
        Assert.Equal(1, captures);
        var scene = first["sceneItems"]![0]!;
        var picture = scene["page"]!["widgets"]!.Single();
        var md5 = Row()!.PageImageMd5;
        // dataSource (MD5 file name) is what the protocol conversion collects the media by.
        Assert.Equal(("PICTURE", Assets().PageImagePath(md5), md5 + ".png", 15000L),
            ((string)picture["type"]!, (string)picture["originalDataSource"]!, (string)picture["dataSource"]!, (long)picture["duration"]!));
        Assert.True((bool)scene["isAiBeautifyPictureMode"]!);
        Assert.Equal(Assets().PageImagePath(md5), (string)second["sceneItems"]![0]!["page"]!["widgets"]![0]!["originalDataSource"]!);
        Assert.Equal("RICH_TEXT", (string)first["sceneItems"]![1]!["page"]!["widgets"]![0]!["type"]!);
        Assert.Equal("demo", (string)first["name"]!);
    }

    [Fact]
    public async Task Revert_DropsRowAndResult_AndReleasesThePageImageNoPageUses()
    {
        await AiBeautifyServices.Task!.SubmitAsync(Request());
        var png = Path.Combine(_folder.Path, "capture.png");
        File.WriteAllBytes(png, new byte[] { 1, 1, 2, 3, 5 });
        // Gives the ready page a stored page image, which revert should then release.
        new AiBeautifyRasterizer((_, _, _) => png).RasterizePlayListJson(
            JsonConvert.SerializeObject(new { uuid = PlayList, sceneItems = new[] { new { uuid = Page } } }), CancellationToken.None);
        var pageImage = Assets().PageImagePath(Row()!.PageImageMd5);
        Assert.True(File.Exists(pageImage));

        Assert.True(AiBeautifyServices.PageCommand!.RevertToOriginal(PlayList, Page));

        Assert.Null(Row());
        Assert.False(Directory.Exists(Assets().PageDir(PlayList, Page)));
        // No page uses the image any more, so revert deletes it along with the row and the page
        // folder.
        Assert.False(File.Exists(pageImage));
        // The page query's cache keeps an entry for the page, and that entry is null.
        Assert.True(AiBeautifyServices.PageQuery!.TryPeekCached(PlayList, Page, out var dto));
        Assert.Null(dto);
    }

    [Fact]
    public async Task RetryLocalize_InstallsTheFinishedCloudResult_OfAFailedDownload()
    {
        // The row looks like a download that failed after the cloud task had already finished.
        PutRow(BeautifyStatus.LocalizeFailed, await CloudTaskAsync(finished: true));

        Assert.True(await AiBeautifyServices.Task!.RetryLocalizeAsync(PlayList, Page));

        Assert.Equal(BeautifyStatus.Ready, Row()!.BeautifyStatus);
        Assert.True(File.Exists(Assets().IndexHtmlPath(PlayList, Page)));
        // Retrying downloads that finished result and ends with a Ready event.
        Assert.Equal(AiBeautifyTaskProgressKind.Ready, _events.Last(e => e.Kind != AiBeautifyTaskProgressKind.Downloading).Kind);
    }

    [Fact]
    public async Task SignIn_ResumesTheTaskThePreviousRunLeftRunning()
    {
        // A Running row whose cloud task is still in progress, as if the app had closed mid-run.
        PutRow(BeautifyStatus.Running, await CloudTaskAsync(finished: false));

        Assert.True(await new CloudLoginBLL().SignInAsync("tester"));

        // These checks run straight after SignInAsync, so the resumed task must have finished by
        // the time sign-in returns.
        Assert.Equal((BeautifyStatus.Ready, AiNotifyState.SucceededUnread), (Row()!.BeautifyStatus, Row()!.AiNotifyState));
        Assert.True(File.Exists(Assets().IndexHtmlPath(PlayList, Page)));
    }

    [Fact]
    public async Task Resume_StoppedByItsCaller_KeepsTheRunningRowForTheNextStart()
    {
        PutRow(BeautifyStatus.Running, await CloudTaskAsync(finished: false));

        // The token is already cancelled, so the resume stops at once and reports false.
        Assert.False(await AiBeautifyServices.Task!.ResumeByTaskIdAsync(PlayList, Page, new CancellationToken(true)));

        // The row stays Running, so the next start can pick it up again.
        Assert.Equal(BeautifyStatus.Running, Row()!.BeautifyStatus);
    }
}
