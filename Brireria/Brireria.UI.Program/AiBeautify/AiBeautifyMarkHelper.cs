/*
 * Runs the after-save-or-publish marking for a playlist on the thread pool. The tasks are kept in
 * a shared list under one lock, so the caller can await WhenAllMaterializeAsync for every write
 * still running.
 */
using Brireria.Base.Log;
using Brireria.Bll.Impl.AiBeautify;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// 节目保存或发布后，其美化页不再能回原稿：后台写库，关软前等这些写入完成。
/// </summary>
public static class AiBeautifyMarkHelper
{
    private static readonly object Gate = new object();
    private static readonly List<Task> Pending = new List<Task>();

    public static void TryMarkAllAfterSaveOrPublish(string playListUuid)
    {
        var command = AiBeautifyServices.PageCommand;
        if (string.IsNullOrWhiteSpace(playListUuid) || command == null)
        {
            return;
        }

        // Exceptions are logged and swallowed, so a failed mark never faults the awaited task.
        var task = Task.Run(() =>
        {
            try
            {
                command.MarkAllByPlayList(playListUuid);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, $"【AiBeautify】保存/发布后标记原稿失败 pl={playListUuid}", ex);
            }
        });
        lock (Gate)
        {
            // Finished tasks are pruned on each add, so the list holds only writes still in
            // flight.
            Pending.RemoveAll(t => t.IsCompleted);
            Pending.Add(task);
        }
    }

    public static Task WhenAllMaterializeAsync()
    {
        lock (Gate)
        {
            // Awaits a snapshot: tasks started after this call are not included, and with none
            // pending the result is already complete.
            return Task.WhenAll(Pending.ToArray());
        }
    }
}
