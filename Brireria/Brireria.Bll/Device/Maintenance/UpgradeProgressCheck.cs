/*
 * Runs OTA upgrade-state queries one at a time on a single background worker. Callers queue a
 * repository and a callback through the shared Instance. The worker takes the queued entries in
 * order and calls GetUpgradeState on each, logging any exception so that one failed query does not
 * stop later ones.
 */
using Brireria.Base.Log;
using Brireria.Core.Device.Control.Upgrade.Online;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.Upgrade;
using System.Collections.Concurrent;


namespace Brireria.Bll.Device.Maintenance;
/// <summary>
/// 升级进度超时检测
/// </summary>
public class UpgradeProgressCheck
{
    private static UpgradeProgressCheck? _upgradeProgressCheck;
    private static readonly object syncRoot = new();
    readonly BlockingCollection<CheckUpgradeProgressTask> _requestQueue;

    /// <summary>
    /// 实例
    /// </summary>
    public static UpgradeProgressCheck Instance
    {
        get
        {
            if (_upgradeProgressCheck == null)
            {
                lock (syncRoot)
                {
                    // Double-checked locking: the outer test skips the lock once the instance
                    // exists, and the inner ??= stops two threads that both passed that test from
                    // creating two instances.
                    _upgradeProgressCheck ??= new UpgradeProgressCheck();
                }
            }
            return _upgradeProgressCheck;
        }
    }


    private UpgradeProgressCheck()
    {
        _requestQueue = new BlockingCollection<CheckUpgradeProgressTask>();
        // The consumer loop starts with the instance and runs for its lifetime.
        Task.Run(OnUpgradeProgressCheck);
    }

    /// <summary>
    /// 析构函数
    /// </summary>
    ~UpgradeProgressCheck()
    {
        _requestQueue?.Dispose();
    }

    public void AddUpgradeProgressCheckTask(IOtaUpgradeRespository iOtaUpgradeRespository, Action<ResultData<OtaUpgradeState>?> upgradeCallback)
    {
        // The queue has no capacity bound, so an entry is added without waiting.
        _requestQueue.TryAdd(new CheckUpgradeProgressTask(iOtaUpgradeRespository, upgradeCallback));
    }

    public void OnUpgradeProgressCheck()
    {
        try
        {
            // Blocks until an entry arrives, and ends only when the collection is marked complete
            // or an exception leaves the outer try.
            foreach (CheckUpgradeProgressTask task in _requestQueue.GetConsumingEnumerable())
            {
                try
                {
                    task.Repository.GetUpgradeState(task.UpgradeCallback);
                }
                catch (OperationCanceledException tce) 
                {
                    NLogHelper.LogError("OperationCanceledException:", tce);
                }
                catch(Exception e) 
                {
                    NLogHelper.LogError("Exception:", e);
                }
            }
        }
        catch(Exception e)
        {
            NLogHelper.LogError("GetUpgradeState", e);
        }
    }
    private struct CheckUpgradeProgressTask
    {
        public IOtaUpgradeRespository Repository { get; set; }
        public Action<ResultData<OtaUpgradeState>?> UpgradeCallback { get; set; }
        public CheckUpgradeProgressTask(IOtaUpgradeRespository repository, Action<ResultData<OtaUpgradeState>?> upgradeCallback)
        {
            Repository = repository;
            UpgradeCallback = upgradeCallback;
        }
    }
}
