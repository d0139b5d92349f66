/*
 * Captures a PNG of the page open in the beautify editor. It checks that the host's active session
 * shows the requested page, sends an export request tagged with a fresh request id through
 * RtPreviewDll, and blocks until the host raises a matching editor event. The wait also ends after
 * 30 s with a TimeoutException, or on cancellation. The handler is removed in finally together
 * with the temporary HTML file. The PNG stays in the temp folder for the caller.
 */
using System.IO;
using System.Text.Json;
using Brireria.Base.Log;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.qt;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// Capture bridge：向当前已打开美化编辑器的 <see cref="AiBeautifyHtmlEditorHost"/> 会话发起导出
/// （<see cref="RtPreviewDll.ExportCefWebEditor"/>），等待 event="export" 回调完成后返回 PNG 路径。
/// 监听在等待前注册，finally 中退订。
/// </summary>
public sealed class AiBeautifySessionCaptureBridge
{
    /// <summary>
    /// CamelCase makes the anonymous object's properties go out as requestId, windowId, sessionId,
    /// htmlPath and pngPath.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>ExportCefWebEditor 同步首段返回值 0</summary>
    private const int ExportAccepted = 0;

    private readonly AiBeautifyHtmlEditorHost _host;
    private readonly string _windowId;

    public AiBeautifySessionCaptureBridge(AiBeautifyHtmlEditorHost host, string windowId)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _windowId = windowId ?? throw new ArgumentNullException(nameof(windowId));
    }

    /// <summary>
    /// 调用指定已打开页 <c>pageUuid</c> 的美化编辑器 export 真截图，阻塞直到回调 / 超时／取消。返回最新 PNG 路径。
    /// </summary>
    /// <param name="playListUuid">仅用于日志/PNG 路径命名/Tmp 文件命名。</param>
    /// <param name="pageUuid">必须与 <see cref="AiBeautifyHtmlEditorHost.CurrentPageUuid"/> 一致。</param>
    /// <param name="cancellationToken">外部取消（与 30 s 默认超时取并集）。</param>
    public string CapturePng(string playListUuid, string pageUuid, CancellationToken cancellationToken)
    {
        string sessionId = _host.SessionId;
        string current = _host.CurrentPageUuid;
        // This precondition is checked before anything is subscribed or sent, so a mismatch throws
        // without side effects.
        if (string.IsNullOrWhiteSpace(sessionId) || !_host.HasActiveEditor || !string.Equals(current, pageUuid, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"【AiBeautify】Capture 无活动编辑会话或页不匹配 pl={playListUuid} page={pageUuid} sessionPage={current}（请先打开该美化页保存一次）");
        }
        cancellationToken.ThrowIfCancellationRequested();

        // The "N" format gives 32 hex digits without hyphens. The ordinal match on this id makes
        // the handler ignore events belonging to other requests.
        string requestId = "capture-" + Guid.NewGuid().ToString("N");
        // The PNG and HTML paths share one name stem. Only the HTML is deleted in finally; the PNG
        // path is returned.
        string pngPath = Path.Combine(Path.GetTempPath(), $"aib-capture-{playListUuid}-{pageUuid}-{requestId}.png");
        string tempHtmlPath = Path.Combine(Path.GetTempPath(), $"aib-capture-{playListUuid}-{pageUuid}-{requestId}.html");

        // RunContinuationsAsynchronously keeps the waiting code from running inline on the thread
        // that raises the editor event.
        var tcs = new TaskCompletionSource<RtPreviewCefEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        // 在等待前注册监听。
        EventHandler<RtPreviewCefEvent> h = (_, ev) =>
        {
            if (string.Equals(ev.RequestId, requestId, StringComparison.Ordinal))
            {
                // TrySetResult keeps only the first matching event; later events with the same id
                // are ignored.
                tcs.TrySetResult(ev);
            }
        };

        _host.EditorEventReceived += h;
        try
        {
            var exportBody = JsonSerializer.Serialize(
                new { requestId, windowId = _windowId, sessionId, htmlPath = tempHtmlPath, pngPath }, JsonOptions);
            // A return code other than 0 means the export was not started, so no event will arrive
            // and the method fails at once instead of waiting 30 s.
            int rc = RtPreviewDll.ExportCefWebEditor(exportBody);
            if (rc != ExportAccepted)
            {
                throw new InvalidOperationException($"【AiBeautify】Capture export 被拒绝 code={rc} pl={playListUuid} page={pageUuid}");
            }
            // 等待受外部 cancellationToken 与 30 s 超时共同约束。
            var ev = tcs.Task.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken).GetAwaiter().GetResult();
            // 要求 event="export" 且 Success 为 true，并且文件已产出。
            if (!string.Equals(ev.Name, "export", StringComparison.Ordinal) || ev.Success != true)
            {
                // Both a differently named event and a Success of false or null count as failure.
                throw new InvalidOperationException(
                    $"【AiBeautify】Capture export 失败 event={ev.Name} pl={playListUuid} page={pageUuid} err={ev.ErrorCode}");
            }

            // A success event alone is not enough: the PNG file must also exist at the requested
            // path.
            if (!File.Exists(pngPath))
            {
                throw new InvalidOperationException(
                    $"【AiBeautify】Capture export 未产出 PNG pl={playListUuid} page={pageUuid} path={pngPath}");
            }
            NLogHelper.LogInfo(LogModuleType.UI, $"【AiBeautify】Capture via export ok pl={playListUuid} page={pageUuid} png={pngPath}");
            return pngPath;
        }
        finally
        {
            _host.EditorEventReceived -= h;
            // Runs on success, failure, timeout and cancellation alike, so no handler or HTML file
            // outlives the call.
            TryDeleteQuiet(tempHtmlPath);
        }
    }

    /// <summary>
    /// Deletion errors are swallowed so that cleanup in finally cannot replace the capture's own
    /// exception or result.
    /// </summary>
    private static void TryDeleteQuiet(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            /* ignore */
        }
    }
}
