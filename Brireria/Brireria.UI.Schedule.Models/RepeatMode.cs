namespace Brireria.UI.Schedule.Models;

/// <summary>
/// 排期节目约束的重复方式（由 RepeatModeExpand.Init 从约束读出）
/// </summary>
public class RepeatMode
{
    /// <summary>
    /// 开始时间（本地）
    /// </summary>
    public DateTime StartDate { get; set; }
}
