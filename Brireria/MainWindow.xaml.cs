using System.Windows;
using Brireria.Base.FrameRouter.Navigation;
using Brireria.Base.FrameRouter.Views;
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
        [AppWorkModel.Schedule] = typeof(Brireria.UI.Schedule.View.SchedulePage),
        [AppWorkModel.Device] = typeof(Brireria.UI.MonitorControl.View.DeviceControlPage),
    };

    private readonly NavigationRouter _router;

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
        Closed += (_, _) => _router.Dispose();
    }

    /// <summary>
    /// 模块栏：切换当前模块，以它的页面为主体导航（清空返回记录，缓存的页面留用）
    /// </summary>
    private void OnModuleClick(object sender, RoutedEventArgs e)
    {
        var module = (AppWorkModel)((FrameworkElement)sender).Tag;
        CommonAppConfig.AppCurrentWorkModel = module;
        _router.SetHomeRoute(ModulePages.ContainsKey(module) ? module : HomeRoute, true);
    }
}
