using System.Windows;
using Brireria.Base.DB.DAL.DapperData;
using System.Windows.Threading;
using Brireria.Base.Log;
using Brireria.Base.Network;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Models;
using Brireria.BLL.Cloud.Login;
using Brireria.Bll.Impl.AiBeautify;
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
        AiBeautifyServices.Init();
        new MainWindow().Show();
        // 以本机用户登录云账号；登录成功后续接上次运行留下的 AI 美化任务
        _ = NormalSingleton<CloudLoginBLL>.Instance.SignInAsync(Environment.UserName);
        _dhcpManager.StartTracking();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _dhcpManager.StopTracking();
        NLogHelper.LogInfo(LogModuleType.AppStartup, "exit");
        base.OnExit(e);
    }
}
