/*
 * Result types that travel with an upgrade state: a percentage progress, a byte-based transfer
 * progress that derives the percentage, and a failure code with a description.
 */
namespace Brireria.Core.Device.Model.Upgrade
{
    /// <summary>
    /// 升级进度（百分比）
    /// </summary>
    public class UpgradeProgress : BaseUpgradeResult
    {
        public UpgradeProgress(long progress)
        {
            Progress = progress;
        }

        public long Progress { get; }
    }

    /// <summary>
    /// 按总量与已完成量计的进度
    /// </summary>
    public class TransferringResult : UpgradeProgress
    {
        /// <summary>
        /// Progress is current*100/total with integer division, so 512 of 2048 gives 25. A total of
        /// 0 or less gives 0 instead of dividing by zero.
        /// </summary>
        public TransferringResult(long total, long current) : base(total <= 0 ? 0 : current * 100 / total)
        {
            Total = total;
            Current = current;
        }

        public long Total { get; }

        public long Current { get; }
    }

    /// <summary>
    /// 升级失败的原因：错误码与描述
    /// </summary>
    public class UpgradeFailedResult : BaseUpgradeResult
    {
        public UpgradeFailedResult(int errorCode, string? description)
        {
            ErrorCode = errorCode;
            Description = description;
        }

        public int ErrorCode { get; }

        public string? Description { get; }
    }
}
