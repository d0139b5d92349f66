namespace Brireria.Core.Program.Models.Enums;

/// <summary>
/// 节目方向（PlayListData.ProgramModel）
/// </summary>
public enum ProgramModelEnum
{
    /// <summary>
    /// 横版
    /// </summary>
    HORIZONTAL,

    /// <summary>
    /// 竖版
    /// </summary>
    VERTICAL,
}
