/*
 * Enumerates the edit toolbar actions. The command parameter is the member name, so a renamed
 * member no longer matches its parameter string.
 */
namespace Brireria.UI.Program.Models;

/// <summary>
/// 节目编辑工具栏按钮（命令参数为成员名）
/// </summary>
public enum ProgramEditToolbarType
{
    Clear,
    Delete,
    UpZorder,
    DownZorder,
    TopZorder,
    BottomZorder,
    Full,
    VFull,
    HFull,
    VTop,
    VCenter,
    VBottom,
    HLeft,
    HCenter,
    HRight,
    Less,
    More,
    OriginalSize,
    AutoFit,
}
