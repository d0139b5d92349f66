/*
 * Toast result kinds are numbered implicitly: Success 0, Error 1, Warning 2, Tip 3 and Waiting 4,
 * and each alias takes its base member's value.
 */
namespace Brireria.UI.Common.Enum;

/// <summary>
/// 结果提示（ResultBox）的类型。同一类型的几种写法取同一个值。
/// </summary>
public enum ResultType
{
    Success,
    OK = Success,

    Error,
    Failed = Error,
    Failure = Error,

    Warning,
    Warn = Warning,
    Caution = Warning,
    Remind = Warning,

    Tip,
    Information = Tip,

    /// <summary>
    /// 处理中
    /// </summary>
    Waiting,
}
