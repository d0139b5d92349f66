/*
 * Turns CBB rotation callbacks into overall progress. Handle reads a per-item percentage from the
 * payload and combines it with the completed and total item counts through ComputeSchedule. It
 * reports the result only when the code is 0. Separately, on every callback it forwards a cancel
 * request while cancellation is flagged.
 */
using System;

namespace Brireria.Core.Program.Overspec
{
    internal static class VideoRotationCbbCallback
    {
        /// <summary>
        /// CBB 约定的「用户取消」返回码。
        /// </summary>
        public const int UserCancelCode = -3;

        /// <summary>
        /// 给 CBB 回调返回值用：是否属于用户主动取消。
        /// </summary>
        public static bool IsUserCancel(int ret) => ret == UserCancelCode;

        /// <summary>
        /// 把「单项完成数 + 当前项进度」换算成发布预处理总体 0..100。
        /// 公式：(已完成项数*100 + 当前项百分比) / (总项数*100) * 100。
        /// </summary>
        public static double ComputeSchedule(int completedCount, int totalCount, int itemPercent)
        {
            // A zero or negative total counts as finished, which also avoids dividing by zero.
            if (totalCount <= 0) return 100d;
            var item = Math.Clamp(itemPercent, 0, 100);
            // Example: 1 of 4 done with the current item at 50 gives (100+50)/400*100 = 37.5;
            // completedCount itself is not clamped.
            return Math.Round((completedCount * 100d + item) / (totalCount * 100d) * 100d, 1);
        }

        /// <summary>
        /// 解析 CBB 回调载荷里的「当前项百分比」；纯数字直接 parse，
        /// 否则读取类似 <c>{"status":"running","progress":30}</c> 的对象。
        /// </summary>
        public static int ParseProgressPercent(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload)) return 0;
            var s = payload.Trim();
            if (int.TryParse(s, out var plain)) return Math.Clamp(plain, 0, 100);
            // Any payload containing both "status" and "completed" counts as 100, checked before
            // any progress field.
            if (s.Contains("\"status\"", StringComparison.OrdinalIgnoreCase) &&
                s.Contains("completed", StringComparison.OrdinalIgnoreCase))
                return 100;
            const string key = "\"progress\"";
            var keyIdx = s.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (keyIdx < 0) return 0;
            var colonIdx = s.IndexOf(':', keyIdx + key.Length);
            if (colonIdx < 0) return 0;
            var numStart = colonIdx + 1;
            while (numStart < s.Length && char.IsWhiteSpace(s[numStart])) numStart++;
            var numEnd = numStart;
            while (numEnd < s.Length && char.IsDigit(s[numEnd])) numEnd++;
            // An empty digit span fails to parse and gives 0.
            return int.TryParse(s[numStart..numEnd], out var v) ? Math.Clamp(v, 0, 100) : 0;
        }

        public static void Handle(
            int code,
            string payload,
            int completedCount,
            int totalCount,
            Action<double>? onRotateInternalProgress,
            bool cancelRequested,
            Action? requestCbbCancel)
        {
            if (code == 0)
            {
                var schedule = ComputeSchedule(completedCount, totalCount, ParseProgressPercent(payload));
                onRotateInternalProgress?.Invoke(schedule);
            }

            // 用户已经点了取消，立刻把取消信号补一发。
            if (cancelRequested)
            {
                // This fires on every callback while the flag stays set, so CBB may receive
                // repeated cancel requests.
                requestCbbCancel?.Invoke();
            }
        }
    }
}
