/*
 * Hidden is an alias of None; both are zero.
 */
namespace Brireria.UI.Program.AiBeautify;

/// <summary>AI 胶囊按钮显示哪一组按钮</summary>
public enum AiCapsuleMode
{
    None,
    Hidden = None,
    BeautifyOnly,
    RevertAndRebeautify,
}
