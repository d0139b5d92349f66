// Stand-in for the editing canvas of the native preview renderer (apppreviewcore.dll): the window
// containers of a page and the widgets in them. It keeps each one by id, a widget with its
// container, answers a property set on a known id with 0 and on an unknown one with 1, and draws
// nothing. It also keeps the one HTML editor window (CEF) that the renderer opens for an
// AI-beautified page, and exports it as a PNG when asked.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace AppPreviewCore;

public static class PreviewWidgets
{
    private sealed class Node
    {
        public string? ParentId { get; init; }
    }

    private static readonly ConcurrentDictionary<string, Node> Nodes = new();

    /// <summary>At most this many widgets in one container (the JT device takes one).</summary>
    public static int ContainerMaxWidget { get; set; } = 999;

    /// <summary>"TB" or "JT": the device family the canvas renders for.</summary>
    public static string DeviceModel { get; set; } = "TB";

    /// <summary>Fonts added by file: family name → font file.</summary>
    public static ConcurrentDictionary<string, string> SystemFonts { get; } = new();

    /// <summary>Creates a widget in a container; returns its id, or null when the container is unknown or full.</summary>
    public static string? CreateWidget(string containerId, string contentJson)
    {
        if (!Nodes.ContainsKey(containerId) || WidgetsOf(containerId).Count >= ContainerMaxWidget)
        {
            return null;
        }
        return Add(containerId);
    }

    /// <summary>Keeps an existing container or widget (one the caller already holds) under its id.</summary>
    public static void Attach(string id, string? parentId = null) => Nodes.TryAdd(id, new Node { ParentId = parentId });

    /// <summary>Sets one property; 0, or 1 when the id is unknown.</summary>
    public static int Set(string id, string property, object? value) => Nodes.ContainsKey(id) ? 0 : 1;

    public static IReadOnlyList<string> WidgetsOf(string containerId) =>
        Nodes.Where(n => n.Value.ParentId == containerId).Select(n => n.Key).ToList();

    /// <summary>Destroys a container (with its widgets) or a widget; 0, or 1 when the id is unknown.</summary>
    public static int Destroy(string id)
    {
        foreach (var child in WidgetsOf(id))
        {
            Nodes.TryRemove(child, out _);
        }
        return Nodes.TryRemove(id, out _) ? 0 : 1;
    }

    /// <summary>The open HTML editor window: its session, the page it shows and the page's size, or null.</summary>
    public static (string SessionId, string PageUuid, int Width, int Height)? CefEditor { get; private set; }

    /// <summary>The editor window's callbacks, one JSON object each ({"requestId","event","success"}).</summary>
    public static event Action<string>? CefEditorEvent;

    /// <summary>
    /// Opens the editor window on a page's beautify result ({"sessionId","pageUuid","htmlPath","width","height"})
    /// in place of the open one; a request that names no page size gets 16×9.
    /// </summary>
    public static void OpenCefWebEditor(string bodyJson)
    {
        var body = JsonNode.Parse(bodyJson);
        CefEditor = (body?["sessionId"]?.GetValue<string>() ?? "", body?["pageUuid"]?.GetValue<string>() ?? "",
            body?["width"]?.GetValue<int>() ?? 16, body?["height"]?.GetValue<int>() ?? 9);
    }

    public static void CloseCefWebEditor() => CefEditor = null;

    /// <summary>
    /// Exports the open editor ({"requestId","sessionId","pngPath",...}) as a blank white PNG of the
    /// page's size at pngPath and answers with an "export" callback. 0 when accepted; 1 when no editor of that session is open.
    /// </summary>
    public static int ExportCefWebEditor(string bodyJson)
    {
        var body = JsonNode.Parse(bodyJson);
        var sessionId = body?["sessionId"]?.GetValue<string>();
        var pngPath = body?["pngPath"]?.GetValue<string>();
        if (CefEditor is not { } editor || editor.SessionId != sessionId || string.IsNullOrEmpty(pngPath))
        {
            return 1;
        }
        var renderedPage = new JsonObject { ["width"] = editor.Width, ["height"] = editor.Height, ["backgroundColor"] = "#FFFFFFFF" };
        var success = PreviewRenderer.GrabText(renderedPage.ToJsonString(), pngPath, Array.Empty<string>()) == 0;
        CefEditorEvent?.Invoke(new JsonObject
        {
            ["requestId"] = body?["requestId"]?.GetValue<string>(),
            ["event"] = "export",
            ["success"] = success,
        }.ToJsonString());
        return 0;
    }

    private static string Add(string? parentId)
    {
        var id = Guid.NewGuid().ToString();
        Nodes[id] = new Node { ParentId = parentId };
        return id;
    }
}
