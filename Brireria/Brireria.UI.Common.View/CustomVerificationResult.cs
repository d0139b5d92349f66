/*
 * Outcome of a custom input check; a fresh instance counts as passed.
 */
namespace Brireria.UI.Common.View;

/// <summary>
/// 输入框自定义校验的结果：未通过时显示 ReminderInformation
/// </summary>
public class CustomVerificationResult
{
    public bool IsVerificationPassed { get; set; } = true;

    public string? ReminderInformation { get; set; }
}
