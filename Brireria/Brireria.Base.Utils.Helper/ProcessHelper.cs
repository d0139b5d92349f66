/*
 * Kills every running process whose name exactly matches the given name. By default the calling
 * process is spared. A failure to kill one process is logged and the loop moves on to the next.
 */
using System.Diagnostics;
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper;

public static class ProcessHelper
{
    /// <summary>
    /// 关闭所有进程
    /// </summary>
    public static void KillAllProcess(string processName = "ViPlex Express", bool killCurrent = false)
    {
        int pid = Environment.ProcessId;
        // 枚举所有的进程
        var processList = Process.GetProcesses()?
            .Where(x => x.ProcessName == processName);
        if (processList == null)
            return;
        foreach (var process in processList)
        {
            try
            {
                // The caller's own id, read before enumeration, is skipped unless killCurrent is
                // true.
                if (killCurrent == false && pid == process.Id)
                {
                    continue;
                }

                process.Kill();
            }
            catch (Exception e)
            {
                NLogHelper.LogError("关闭进程失败", e);
            }
        }
    }
}
