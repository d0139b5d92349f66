/*
 * Covers two editor paths that need no WPF. Saving or publishing clears CanRevertToOriginal on a
 * program's beautified pages. An AI agent image is downloaded over HTTP from a local HttpListener
 * with progress into a stable cache path, then finalized to the path that later lookups return.
 * Each test runs in its own TempDataFolder, which is disposed afterwards.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Brireria.Base.Network.Http;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;
using Brireria.UI.Program.AiBeautify;
using Xunit;

namespace Brireria.Tests.UIProgram;

/// <summary>
/// The editor's WPF-free points: what its save/publish marks, and the AI agent media download.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class EditorTests : IDisposable
{
    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task EditorSave_MarksTheProgramsBeautifiedPages_SoRevertIsNoLongerOffered()
    {
        // Init prepares AiBeautifyServices, whose PageQuery then reads the record upserted next.
        AiBeautifyServices.Init(TimeSpan.FromMilliseconds(5));
        new AiBeautifyPageRepository().Upsert(new AiBeautifyPageEntity
        {
            PlayListUuid = "pl", PageUuid = "pg", Kind = AiPageFeatureKind.Beautify, BeautifyStatus = BeautifyStatus.Succeeded, CanRevertToOriginal = 1,
        });
        Assert.Equal(1, AiBeautifyServices.PageQuery!.GetPage("pl", "pg")!.CanRevertToOriginal);

        AiBeautifyMarkHelper.TryMarkAllAfterSaveOrPublish("pl");
        // Marking is awaited through WhenAllMaterializeAsync before the flag is read back; without
        // it the check could run before the mark is written.
        await AiBeautifyMarkHelper.WhenAllMaterializeAsync();

        Assert.Equal(0, AiBeautifyServices.PageQuery.GetPage("pl", "pg")!.CanRevertToOriginal);
    }

    [Fact]
    public async Task AiAgentMedia_IsDownloadedWithProgress_ThenFoundAtItsFinalPath()
    {
        // Port 0 lets the OS pick a free port. The listener is stopped at once so that
        // HttpListener can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var png = new byte[] { 137, 80, 78, 71, 1, 2, 3 };
        // Serves exactly one request with a fixed Content-Length, so the final progress count can
        // equal the body length.
        _ = Task.Run(async () =>
        {
            var context = await http.GetContextAsync();
            context.Response.ContentLength64 = png.Length;
            await context.Response.OutputStream.WriteAsync(png);
            context.Response.Close();
        });
        string url = $"http://127.0.0.1:{port}/ai/agent/image/1.png";
        // Before the download, no finished file exists for this URL.
        Assert.Null(DownloadHelper.TryGetExistingAiImagePath(url));

        string cachePath = DownloadHelper.GetStableCacheDownloadPath(url);
        var reply = new TaskCompletionSource<HttpResponseData<string>>();
        long lastDone = 0;
        // The progress callback keeps the latest done count, and the response arrives through
        // reply.SetResult.
        await HttpsProtocol.Instance.DownloadAsync<string>(reply.SetResult, url, null, cachePath, "", (done, _) => lastDone = done, null, CancellationToken.None);
        var res = await reply.Task;

        Assert.True(res.IsSuccess);
        Assert.Equal(png.Length, lastDone);
        // The string returned in Data goes to FinalizeAiImageDownload, which returns the final
        // path that the lookup then finds with the same bytes.
        string finalPath = DownloadHelper.FinalizeAiImageDownload(url, res.Data!);
        Assert.Equal(finalPath, DownloadHelper.TryGetExistingAiImagePath(url));
        Assert.Equal(png, File.ReadAllBytes(finalPath));
    }
}
