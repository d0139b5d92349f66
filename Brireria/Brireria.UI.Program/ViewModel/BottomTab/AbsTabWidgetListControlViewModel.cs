/*
 * Base for bottom-tab list view models; each subclass reloads its list in OnRefreshList.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.ViewModel.BottomTab;

/// <summary>
/// 底部页签列表的视图模型：切到该页签时重新加载列表
/// </summary>
public abstract class AbsTabWidgetListControlViewModel : ViewModelBase
{
    public abstract void OnRefreshList();
}
