/*
 * RefreshLocalTextsForLanguage reloads the title only for Beautify.
 */
namespace Brireria.UI.Program.AiCommon;

/// <summary>AI 覆盖层当前归属的流程</summary>
public enum AiOverlayOwner
{
    None,
    Beautify,
    Resize,
}
