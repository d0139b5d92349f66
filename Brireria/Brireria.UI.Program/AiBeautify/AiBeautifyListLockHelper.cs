/*
 * Keeps a process-wide set of locked playlist ids: locking adds an id, unlocking removes it, and
 * each change is logged.
 */
using System.Collections.Concurrent;
using Brireria.Base.Log;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>美化会话锁：节目的页正在美化时锁住该节目</summary>
internal static class AiBeautifyListLockHelper
{
    /// <summary>
    /// Ids match ignoring case; only presence matters, not the bool value.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> LockedPlayLists = new(StringComparer.OrdinalIgnoreCase);

    public static void SetSessionLock(string? playListUuid, bool locked)
    {
        // Null or blank ids are ignored without logging.
        if (string.IsNullOrWhiteSpace(playListUuid))
        {
            return;
        }
        if (locked)
        {
            LockedPlayLists[playListUuid] = true;
        }
        else
        {
            // Unlocking an id that is not locked changes nothing apart from the log line.
            LockedPlayLists.TryRemove(playListUuid, out _);
        }
        NLogHelper.LogDebug(LogModuleType.Program, $"【AiBeautify】Session lock pl={playListUuid} locked={locked}");
    }
}
