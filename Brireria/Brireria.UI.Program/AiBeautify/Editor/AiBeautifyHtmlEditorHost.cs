/*
 * Wraps the preview renderer's HTML editor. Open loads a page's beautify index.html, Persist
 * captures the shown page into its page image, and Close shuts the editor. IsDirty links them:
 * Open sets it, and a successful capture or Close clears it. Editor events arrive as JSON on the
 * static PreviewWidgets.CefEditorEvent, are deserialized and re-raised as EditorEventReceived.
 * Dispose unhooks the static handler.
 */
using AppPreviewCore;
using Brireria.Core.AiBeautify.Asset;
using Brireria.UI.Program.qt;
using Newtonsoft.Json;

namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>
/// 预览渲染器里打开的美化编辑器（HTML）：当前会话、所显示的页，以及编辑器的回调；
/// 打开一页的美化结果，写回时经 capture bridge 截下该页存为页图，丢弃时关掉
/// </summary>
public sealed class AiBeautifyHtmlEditorHost : IDisposable
{
    /// <summary>
    /// Identifies the renderer window to the capture bridge.
    /// </summary>
    private const string WindowId = "playListEdit";
    private readonly AiBeautifyRasterizer _pageImages;
    private string _playListUuid = string.Empty;

    public AiBeautifyHtmlEditorHost()
    {
        PreviewWidgets.CefEditorEvent += OnEditorEvent;
        // The rasterizer captures PNGs through a bridge that holds this host, so captures target
        // the page the editor is showing.
        _pageImages = new AiBeautifyRasterizer(new AiBeautifySessionCaptureBridge(this, WindowId).CapturePng);
    }

    /// <summary>
    /// Read live from the editor currently open in the renderer; empty when none is open.
    /// </summary>
    public string SessionId => PreviewWidgets.CefEditor?.SessionId ?? string.Empty;

    public string CurrentPageUuid => PreviewWidgets.CefEditor?.PageUuid ?? string.Empty;

    public bool HasActiveEditor => PreviewWidgets.CefEditor != null;

    /// <summary>打开后还没写回成页图</summary>
    public bool IsDirty { get; private set; }

    public event EventHandler<RtPreviewCefEvent> EditorEventReceived;

    /// <summary>打开该页的美化结果（按页的大小），换下已打开的</summary>
    public void Open(string playListUuid, string pageUuid, int width, int height)
    {
        _playListUuid = playListUuid;
        // Each Open gets a fresh session id. The playlist uuid is kept so Persist writes the
        // capture into the same playlist.
        RtPreviewDll.OpenCefWebEditor(JsonConvert.SerializeObject(new
        {
            sessionId = Guid.NewGuid().ToString("N"),
            pageUuid,
            htmlPath = new AiBeautifyAssetStore().IndexHtmlPath(playListUuid, pageUuid),
            width,
            height,
        }));
        // Marked dirty at once, before any edit, so the next Persist always captures.
        IsDirty = true;
    }

    /// <summary>写回：截下所示的页，存为它的页图（发布时按页图发送）；已写回时无事</summary>
    public HtmlEditorPersistResult Persist(CancellationToken cancellationToken)
    {
        if (IsDirty)
        {
            // A failed capture leaves IsDirty true so a later Persist tries again; success clears
            // it.
            IsDirty = !_pageImages.CapturePageImage(_playListUuid, CurrentPageUuid, cancellationToken);
        }
        // When nothing is dirty, Success is true without any capture.
        return new HtmlEditorPersistResult { Success = !IsDirty };
    }

    /// <summary>丢弃未写回的改动，关掉编辑器</summary>
    public void Close()
    {
        RtPreviewDll.CloseCefWebEditor();
        // Clears IsDirty without capturing, so unsaved changes are dropped.
        IsDirty = false;
    }

    private void OnEditorEvent(string json)
    {
        // JSON that deserializes to null raises no event.
        var ev = JsonConvert.DeserializeObject<RtPreviewCefEvent>(json);
        if (ev != null)
        {
            EditorEventReceived?.Invoke(this, ev);
        }
    }

    /// <summary>
    /// The event is static, so until this runs the static handler keeps the host reachable.
    /// </summary>
    public void Dispose() => PreviewWidgets.CefEditorEvent -= OnEditorEvent;
}
