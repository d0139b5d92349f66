/*
 * Lets the editor read and set the current page's duration in milliseconds; a failed set reports
 * errorCode.
 */
namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>
/// 美化编辑器读写当前页的播放时长（毫秒）
/// </summary>
public interface IAiBeautifyPageDurationSource
{
    long? CurrentDurationMilliseconds { get; }

    /// <summary>
    /// 当前页换了
    /// </summary>
    event EventHandler DurationChanged;

    bool TrySetDurationMilliseconds(long duration, out string errorCode);
}
