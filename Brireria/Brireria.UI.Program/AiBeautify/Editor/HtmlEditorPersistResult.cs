/*
 * The result of writing back an editor session; Persist in AiBeautifyHtmlEditorHost sets only
 * Success.
 */
namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>
/// HTML 编辑器会话写回的结果
/// </summary>
public sealed class HtmlEditorPersistResult
{
    public bool Success { get; set; }

    public string ErrorCode { get; set; }

    public string ErrorMessage { get; set; }
}
