/*
 * The stages reported in progress events. Submitting is an alias of Running, so the two values
 * compare equal and cannot be told apart.
 */
namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>美化进度事件种类。同一阶段的两种叫法取同一值。</summary>
    public enum AiBeautifyTaskProgressKind
    {
        /// <summary>提交与云端生成中（StepIndex 为步骤）。</summary>
        Running,
        Submitting = Running,

        /// <summary>下载结果（DownloadPercent 为百分比）。</summary>
        Downloading,

        Ready,

        Failed,

        Cancelled,
    }
}
