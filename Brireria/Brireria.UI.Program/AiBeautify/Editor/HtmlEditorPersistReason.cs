namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>
/// HTML 编辑器会话写回的时机
/// </summary>
public enum HtmlEditorPersistReason
{
    Save,
    Publish,
    Export,
    Close,
    Switch,
    SwitchPage = Switch,
}
