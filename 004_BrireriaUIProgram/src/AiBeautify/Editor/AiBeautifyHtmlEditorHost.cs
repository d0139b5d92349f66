using AppPreviewCore;
using Brireria.UI.Program.qt;
using Newtonsoft.Json;

namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>
/// 预览渲染器里打开的美化编辑器（HTML）：当前会话、所显示的页，以及编辑器的回调
/// </summary>
public sealed class AiBeautifyHtmlEditorHost : IDisposable
{
    public AiBeautifyHtmlEditorHost()
    {
        PreviewWidgets.CefEditorEvent += OnEditorEvent;
    }

    public string SessionId => PreviewWidgets.CefEditor?.SessionId ?? string.Empty;

    public string CurrentPageUuid => PreviewWidgets.CefEditor?.PageUuid ?? string.Empty;

    public bool HasActiveEditor => PreviewWidgets.CefEditor != null;

    public event EventHandler<RtPreviewCefEvent> EditorEventReceived;

    private void OnEditorEvent(string json)
    {
        var ev = JsonConvert.DeserializeObject<RtPreviewCefEvent>(json);
        if (ev != null)
        {
            EditorEventReceived?.Invoke(this, ev);
        }
    }

    public void Dispose() => PreviewWidgets.CefEditorEvent -= OnEditorEvent;
}
