using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Core.TaskCenter;

/// <summary>
/// 发布任务管理：同一时刻只允许一个发布做视频旋转或转码（转码闸门）
/// </summary>
public class PublichTaskManager
{
    private static readonly PublichTaskManager _instance = new PublichTaskManager();

    private readonly SemaphoreSlim _transcodingGate = new SemaphoreSlim(1, 1);

    public static PublichTaskManager GetInstance()
    {
        return _instance;
    }

    /// <summary>
    /// 取得转码闸门。调用方不 await，所以在返回前就阻塞到取得为止；
    /// 取消时抛出 OperationCanceledException。取得后须调用 ReleaseTranscoding 一次。
    /// </summary>
    public Task WaitForTranscodingAsync(CancellationToken cancellationToken)
    {
        _transcodingGate.Wait(cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 放开转码闸门
    /// </summary>
    public void ReleaseTranscoding()
    {
        _transcodingGate.Release();
    }
}
