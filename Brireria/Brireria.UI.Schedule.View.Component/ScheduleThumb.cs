using System.Windows.Controls;

namespace Brireria.UI.Schedule.View.Component;

/// <summary>
/// 周历上的节目缩略块。编辑区只记着并在重绘时移去它们；现有流程不新建。
/// </summary>
public class ScheduleThumb : UserControl
{
}
