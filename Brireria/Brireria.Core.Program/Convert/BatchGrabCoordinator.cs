/*
 * Lets all the publishes of one batch share a single text-to-image render per playlist, keyed by
 * MakeKey. The caller for which TryBegin returns true renders and then calls Complete. The other
 * callers call Wait, which blocks on the same ManualResetEventSlim until Complete sets it. Nothing
 * in this class removes entries from the shared dictionary.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace Brireria.Core.Program.Convert
{
    /// <summary>
    /// 批量发布同一节目到多台设备时，文字生图只做一次：第一个调用者生图，其余等它完成后用缓存
    /// </summary>
    public class BatchGrabCoordinator
    {
        public static BatchGrabCoordinator Shared { get; } = new BatchGrabCoordinator();

        private readonly ConcurrentDictionary<string, ManualResetEventSlim> _grabs = new ConcurrentDictionary<string, ManualResetEventSlim>();

        public static string MakeKey(string batchId, string playListUuid)
        {
            // For example, batch "b1" and playlist "p9" give the key "b1|p9".
            return batchId + "|" + playListUuid;
        }

        /// <summary>
        /// 本批次该节目的第一个调用者得到 true，负责生图并在完成后调用 Complete
        /// </summary>
        public bool TryBegin(string key, out ManualResetEventSlim done)
        {
            // Each call makes a new event. If the key already exists, GetOrAdd returns the stored
            // event and the new one is discarded, so the reference comparison picks out the first
            // caller.
            var created = new ManualResetEventSlim(false);
            done = _grabs.GetOrAdd(key, created);
            return ReferenceEquals(done, created);
        }

        public void Complete(string key)
        {
            if (_grabs.TryGetValue(key, out var done))
            {
                // Set releases every current and later Wait on this key. An unknown key is
                // ignored.
                done.Set();
            }
        }

        /// <summary>
        /// 等第一个调用者完成；它还没开始时立即返回
        /// </summary>
        public void Wait(string key, CancellationToken cancellationToken)
        {
            // A cancelled token makes the blocking wait throw OperationCanceledException.
            if (_grabs.TryGetValue(key, out var done))
            {
                done.Wait(cancellationToken);
            }
        }
    }
}
