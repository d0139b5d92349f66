namespace Brireria.UI.Common.View;

/// <summary>
/// TipsMessageWindow.ShowWithProgress 的参数
/// </summary>
public class TipsMessageArgs
{
    /// <summary>
    /// 主提示文字
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// 由进度（0–100）生成副文字
    /// </summary>
    public Func<double, string>? SubTextFormatter { get; set; }

    public double MaxWidth { get; set; } = double.PositiveInfinity;

    /// <summary>
    /// 任务失败后"重试"按钮的文字
    /// </summary>
    public string? ConfirmText { get; set; }

    /// <summary>
    /// "取消"按钮的文字
    /// </summary>
    public string? CancelText { get; set; }

    /// <summary>
    /// 用户取消时调用
    /// </summary>
    public Action? CancelAction { get; set; }

    /// <summary>
    /// 是否显示等待动画（这里为不定进度条）
    /// </summary>
    public bool ShowLottieAnimation { get; set; }

    /// <summary>
    /// 下载的是否为图片
    /// </summary>
    public bool IsGifType { get; set; }

    /// <summary>
    /// 每次报告进度时调用
    /// </summary>
    public Action<double>? Callback { get; set; }
}
