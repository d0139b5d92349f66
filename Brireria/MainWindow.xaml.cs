/*
 * Sets up the navigation shell. The constructor binds a router to the main frame and registers a
 * home route plus one route per module page. A module button changes the current work model and
 * resets the router's home route. After a switch, the device tree's selection is republished once
 * the frame finishes navigating, so new or cached pages receive it. While the program editor
 * exists, closing is cancelled first. The user may be asked to abandon unfinished AI work, the
 * HTML editor content is saved, and then the window closes again through a flag that lets the
 * second pass through.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Base.MessageCenter;
using Brireria.Bll.Model.Device;
using Brireria.Base.FrameRouter.Navigation;
using Brireria.Base.FrameRouter.Views;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Config;

namespace Brireria;

public partial class MainWindow : Window
{
    public const string HomeRoute = "home";

    /// <summary>
    /// 各模块的页面，路由名即模块；模块的页面加入时在此登记一行。没有页面的模块显示主页。
    /// </summary>
    private static readonly Dictionary<AppWorkModel, Type> ModulePages = new()
    {
        [AppWorkModel.Program] = typeof(Brireria.UI.Program.View.ProgramPage),
        [AppWorkModel.Schedule] = typeof(Brireria.UI.Schedule.View.SchedulePage),
        [AppWorkModel.Device] = typeof(Brireria.UI.MonitorControl.View.DeviceControlPage),
    };

    private readonly NavigationRouter _router;
    /// <summary>
    /// Set by OnModuleClick only when a device tree exists. The next Navigated event consumes it,
    /// so the selection is republished once per switch.
    /// </summary>
    private bool _republishTreeSelection;
    /// <summary>
    /// Becomes true only after the editor save finishes, so the re-entered OnClosing stops
    /// cancelling and lets the window close.
    /// </summary>
    private bool _editorExitStepsDone;

    public MainWindow()
    {
        InitializeComponent();
        _router = new NavigationRouter(MainFrame);
        _router.RegisterRoute(HomeRoute, typeof(RouterPage));
        foreach (var module in ModulePages)
        {
            _router.RegisterRoute(module.Key, module.Value);
        }
        _router.SetHomeRoute(HomeRoute);
        // The router lives exactly as long as the window and is disposed when it closes.
        Closed += (_, _) => _router.Dispose();
        // 模块页面可能在设备树发布选中之后才创建，缓存的页面在 Loaded 时才重新订阅：页面加载后把树当前的选中再发一次
        MainFrame.Navigated += (_, _) =>
        {
            if (!_republishTreeSelection || (DeviceTreeHost.Content as FrameworkElement)?.DataContext is not Brireria.UI.Device.ViewModel.List.AbsDeviceListViewModel tree)
                return;
            _republishTreeSelection = false;
            // With two or more devices selected, the whole selection is sent. Otherwise the single
            // selected tree item is sent in a one-element list. Background priority is below
            // Loaded, so delivery comes after a cached page's Loaded handler has resubscribed.
            MessageCenter.Instance.Publish(this, tree.SelectedDevices.Count >= 2
                ? new MessageEventArgs("SelectDeviceTreeItem", tree.SelectedDevices.ToList())
                : new MessageEventArgs("SelectDeviceTreeItem", new List<TreeItemModel> { tree.SelectedTreeItemModel }), DispatcherPriority.Background);
        };
    }

    /// <summary>
    /// 关软：节目编辑器在用时，有未完成的 AI 任务先问（否则不关），再写回 HTML 编辑器的内容，然后关闭
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        var editor = Brireria.UI.Program.View.PlayListEdit.ShellViewModel;
        // base.OnClosing runs first so a cancel set elsewhere is honoured. The early return covers
        // three cases: a close already cancelled, the second pass after saving, and no open
        // editor.
        if (e.Cancel || _editorExitStepsDone || editor == null)
            return;
        // Cancelling must happen now: the async void handler returns to WPF at the first await,
        // before the save finishes.
        e.Cancel = true;
        if (editor.HasUnfinishedAiWork())
        {
            var confirmed = false;
            var dialogWindow = new DialogWindow(true);
            var dialogBoxViewModel = (DialogBoxViewModel)dialogWindow.DataContext;
            dialogBoxViewModel.SetDialogType(DialogType.Confirm, editor.GetUnfinishedAiExitMessage());
            dialogBoxViewModel.ConfirmCallback = () => confirmed = true;
            dialogWindow.ShowDialog();
            // ShowDialog blocks, and only the confirm callback sets confirmed. Any other way of
            // closing the dialog keeps the app open, since Cancel is already true.
            if (!confirmed)
                return;
            editor.CancelUnfinishedAiWorkOnExit();
        }
        await editor.PersistHtmlEditorOnCloseAsync();
        _editorExitStepsDone = true;
        // 关闭事件返回后再关：写回可能同步完成，关闭中的窗口不能再 Close
        Dispatcher.BeginInvoke(Close);
    }

    /// <summary>
    /// 模块栏：切换当前模块，以它的页面为主体导航（清空返回记录，缓存的页面留用）
    /// </summary>
    private void OnModuleClick(object sender, RoutedEventArgs e)
    {
        var module = (AppWorkModel)((FrameworkElement)sender).Tag;
        var deviceTree = (DeviceTreeHost.Content as FrameworkElement)?.DataContext as Brireria.UI.Device.ViewModel.List.AbsDeviceListViewModel;
        // 设备树在进入设备模式时加载。它在每个模块都显示，离开设备模式时不卸载：进行中的搜索照常加入设备，
        // 程序退出时才取消并等落盘
        if (deviceTree != null)
        {
            if (module == AppWorkModel.Device)
                deviceTree.LoadForWorkModelSwitch();
        }
        CommonAppConfig.AppCurrentWorkModel = module;
        _router.SetHomeRoute(ModulePages.ContainsKey(module) ? module : HomeRoute, true);
        // Republish only when a tree is present, because the Navigated handler reads its
        // selection.
        _republishTreeSelection = deviceTree != null;
    }
}
