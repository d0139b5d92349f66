/*
 * Page of the device control module, with its view model injected through the router attribute. It
 * hosts an inner Frame with its own NavigationRouter for the log page, and forwards program-list
 * search, click and scroll events to ViewModel.Programs. The log router is created by OpenLog on
 * the first data-context change. Navigating away and back unloads and reloads the log page's view
 * model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brireria.Base.FrameRouter.Attributes;
using Brireria.Base.FrameRouter.Navigation;
using Brireria.Base.FrameRouter.Views;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;

namespace Brireria.UI.MonitorControl.View;

/// <summary>
/// 设备控制模块的页面。日志页在页内的 Frame 中经路由打开，带 "index"（0 操作日志，1 告警日志）与 "isGroup"。
/// </summary>
[InjectViewModel(typeof(DeviceControlViewModel))]
public partial class DeviceControlPage : RouterPage
{
    public const string LogRoute = "DeviceOperationLog";

    private NavigationRouter _logRouter;

    public DeviceControlPage()
    {
        InitializeComponent();
        // 日志页随本页的视图模型创建（早于导航完成后重发的设备树选中），它的视图模型与其他页签同时开始跟随设备树
        DataContextChanged += (_, _) =>
        {
            // Runs once: later data-context changes find the router already built and do nothing.
            if (_logRouter == null)
            {
                OpenLog(0);
            }
        };
    }

    private DeviceControlViewModel ViewModel => (DeviceControlViewModel)DataContext;

    /// <summary>
    /// Null until the log page has finished navigating, so every caller must tolerate null.
    /// </summary>
    private DeviceOperationLogGroupViewModel LogViewModel => _logRouter?.GetCurrentPage()?.DataContext as DeviceOperationLogGroupViewModel;

    /// <summary>
    /// 离开设备控制模块：日志页的视图模型随模块卸载，其他模块里点设备树不再读日志
    /// </summary>
    public override void OnNavigatedAway() => LogViewModel?.OnUnLoad();

    /// <summary>
    /// 回到设备控制模块：日志页重新跟随设备树并重读（首次进入时日志页尚未导航完成，由它自己加载）
    /// </summary>
    public override void OnNavigatedTo(Dictionary<string, object> parameter = null)
    {
        if (LogViewModel is { } log)
        {
            log.OnLoaded();
            log.OnNavigatedTo();
        }
    }

    private void OpenLog(int index)
    {
        if (_logRouter == null)
        {
            _logRouter = new NavigationRouter(LogFrame);
            _logRouter.RegisterRoute(LogRoute, typeof(DeviceOperationLogPage));
        }

        // Each click navigates anew with the tab index and the current IsGroup; the navigation
        // task is not awaited.
        _ = _logRouter.NavigateTo(LogRoute, new Dictionary<string, object> { ["index"] = index, ["isGroup"] = ViewModel.IsGroup });
    }

    private void OnOperationLogClick(object sender, RoutedEventArgs e) => OpenLog(0);

    private void OnAlarmLogClick(object sender, RoutedEventArgs e) => OpenLog(1);

    private void OnSearchClick(object sender, RoutedEventArgs e) => ViewModel.Programs.OnSearchAction();

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ViewModel.Programs.OnSearchAction();
        }
    }

    private void OnProgramClick(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is PlayListData program)
        {
            ViewModel.Programs.OnProgramClick(program);
        }
    }

    /// <summary>
    /// 滚到底时加载下一页
    /// </summary>
    private void OnProgramListScrolled(object sender, ScrollChangedEventArgs e)
    {
        // Scrolling up never loads. A load fires when the bottom edge reaches the extent, for
        // example offset 700 plus viewport 300 against an extent of 1000.
        if (e.VerticalChange > 0 && e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight)
        {
            ViewModel.Programs.LoadMoreItems();
        }
    }
}
