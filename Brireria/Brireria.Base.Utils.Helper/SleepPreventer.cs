/*
 * Calls Windows SetThreadExecutionState to keep the system awake until the request is cleared, and
 * to clear it again; the display is not kept on.
 */
using System;
using System.Runtime.InteropServices;

namespace Brireria.Base.Utils.Helper;

public class SleepPreventer
{
    // 枚举值定义，用于指定调用线程的状态
    [Flags]
    public enum ExecutionState : uint
    {
        /// <summary>
        /// While set, this keeps the system from sleeping on idle.
        /// </summary>
        SystemRequired = 0x00000001,
        DisplayRequired = 0x00000002,
        /// <summary>
        /// This flag makes a setting persist until the next call. Passed alone, as RecoverSleep
        /// does, it clears the earlier request so that normal sleep can resume.
        /// </summary>
        Continuous = 0x80000000
    }

    // 引入 kernel32.dll 的 SetThreadExecutionState 函数
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);

    // 将电脑设置为不会进入休眠状态
    public void PreventSleep()
    {
        // 设置线程状态为持续保持系统的唤醒状态
        SetThreadExecutionState(ExecutionState.SystemRequired | ExecutionState.Continuous);
    }

    // 恢复电脑的休眠状态
    public void RecoverSleep()
    {
        // 重新设置线程状态为持续保持状态
        SetThreadExecutionState(ExecutionState.Continuous);
    }
}
