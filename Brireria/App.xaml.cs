/*
 * Starts the application in a fixed order. It hands the WPF dispatcher to the UI dispatcher
 * abstraction, initialises logging, creates the database schema, queues any pending playlist
 * backfills, sets up AI beautify services and fonts, and registers the publish executors. Only
 * then does it show the main window and start cloud sign-in and DHCP tracking. Sign-in is started
 * without being awaited, so the window appears before it finishes. OnExit stops the DHCP tracking
 * started here and logs the exit.
 */
using System.Windows;
using BLL.Program;
using Brireria.Base.DB.DAL.DapperData;
using System.Windows.Threading;
using Brireria.Base.Log;
using Brireria.Base.Network;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Models;
using Brireria.BLL.Cloud.Login;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Core.Program.Publish;
using Brireria.Core.TaskCenter;
using Brireria.UI.Program.AiBeautify;
using Config;

namespace Brireria;

public partial class App : Application
{
    private readonly DhcpManager _dhcpManager = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The dispatcher priority is converted by its numeric value, so the two priority enums
        // have to keep matching numbers.
        UiDispatcherProvider.Initialize(new UiDispatcher(Dispatcher.CheckAccess,
            (action, priority) => Dispatcher.InvokeAsync(action, (DispatcherPriority)(int)priority)));
        NLogHelper.Init();
        NLogHelper.LogInfo(LogModuleType.AppStartup, $"start, data folder {CommonFolderHelper.ConfigFolder}");
        // Schema creation comes before StartPlaylistBackfills, whose queued work checks the
        // database for rows to fill.
        SqliteDataBase.CreateSchema(CommonFolderHelper.DataBasePath);
        StartPlaylistBackfills();
        AiBeautifyServices.Init();
        Brireria.Core.Program.Helper.CustomFontManager.Instance.LoadSystemFonts();
        // 发布经 AI 美化的执行器：美化完成的页先换成页图
        var rasterizer = new UI.Program.AiBeautify.AiBeautifyRasterizer();
        PublichTaskManager.GetInstance().RegisterExecutors(
            new AiBeautifyPublishExecutor(new PublishPlayListExecutor(), rasterizer),
            new AiBeautifyPublishScheduleExecutor(new PublishScheduleTaskExecutor(), rasterizer));
        new MainWindow().Show();
        // 以本机用户登录云账号；登录成功后续接上次运行留下的 AI 美化任务
        _ = NormalSingleton<CloudLoginBLL>.Instance.SignInAsync(Environment.UserName);
        _dhcpManager.StartTracking();
    }

    /// <summary>
    /// 节目表待回填的列（自身大小、导入任务、JT 节目号）：设置里没记完成的，后台查库仍有待回填行时各跑一次
    /// </summary>
    private static void StartPlaylistBackfills()
    {
        var fileSize = PlaylistFileSizeBackfillService.Instance;
        var importTask = PlaylistImportTaskBackfillService.Instance;
        var jtProgramId = PlaylistJtProgramIdBackfillService.Instance;
        // These flags are read on the startup thread without a database count. If none is pending,
        // no background work is queued at all.
        bool fileSizePending = fileSize.ShouldStartBackfillWithoutDbCount();
        bool importTaskPending = importTask.ShouldStartBackfillWithoutDbCount();
        bool jtProgramIdPending = jtProgramId.ShouldStartBackfillWithoutDbCount();
        if (!fileSizePending && !importTaskPending && !jtProgramIdPending)
        {
            return;
        }
        // A single background job runs the three backfills one after another. Each one runs only
        // if its flag was set and its own NeedBackfill check still reports work. The returned task
        // is discarded.
        _ = BackgroundTaskQueue.Instance.RunAsync(_ =>
        {
            if (fileSizePending && fileSize.NeedBackfill()) fileSize.Run();
            if (importTaskPending && importTask.NeedBackfill()) importTask.Run();
            if (jtProgramIdPending && jtProgramId.NeedBackfill()) jtProgramId.Run();
            return true;
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _dhcpManager.StopTracking();
        NLogHelper.LogInfo(LogModuleType.AppStartup, "exit");
        base.OnExit(e);
    }
}
