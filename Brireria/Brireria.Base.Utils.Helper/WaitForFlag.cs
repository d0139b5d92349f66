using System.Threading;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 等待回调置位
/// </summary>
public static class WaitForFlag
{
    /// <summary>
    /// 每 intervalMs 毫秒查看一次 flag，等到它等于 target，最多查看 maxCount 次。等到时返回 true。
    /// </summary>
    public static bool WaitForSomeFlag(int target, ref int flag, int intervalMs, int maxCount)
    {
        for (int i = 0; i < maxCount; i++)
        {
            if (Volatile.Read(ref flag) == target)
            {
                return true;
            }
            Thread.Sleep(intervalMs);
        }
        return Volatile.Read(ref flag) == target;
    }
}
