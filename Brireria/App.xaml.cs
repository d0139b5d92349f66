using System.Windows;
using Brireria.Base.DB.DAL.DapperData;
using System.Windows.Threading;
using Brireria.Base.Log;
using Brireria.Base.Network;
using Brireria.Base.Threading;
using Config;

namespace Brireria;

public partial class App : Application
{
    private readonly DhcpManager _dhcpManager = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        UiDispatcherProvider.Initialize(new UiDispatcher(Dispatcher.CheckAccess,
            (action, priority) => Dispatcher.InvokeAsync(action, (DispatcherPriority)(int)priority)));
        NLogHelper.Init();
        NLogHelper.LogInfo(LogModuleType.AppStartup, $"start, data folder {CommonFolderHelper.ConfigFolder}");
        SqliteDataBase.CreateSchema(CommonFolderHelper.DataBasePath);
        new MainWindow().Show();
        _dhcpManager.StartTracking();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _dhcpManager.StopTracking();
        NLogHelper.LogInfo(LogModuleType.AppStartup, "exit");
        base.OnExit(e);
    }
}
