using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Schedule.Helper;

/// <summary>
/// 排期模块的共享挂点
/// </summary>
public static class ScheduleConst
{
    /// <summary>
    /// 编辑区改了排期（如总大小）后通知列表；只有一个槽位，由当前显示的列表占用
    /// </summary>
    public static Action<ScheduleData> ScheduleDataChanged { get; set; }
}
