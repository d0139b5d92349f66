using Brireria.UI.Common.Component.Base;

namespace Brireria.UI.Program.View.BottomTab;

/// <summary>
/// 底部页签里可拖到画布的列表（如媒体库）；DataContext 为 AbsTabWidgetListControlViewModel，切到该页签时刷新
/// </summary>
public class TabWidgetListControl : FileDragUserControl
{
}
