namespace Brireria.UI.Common.View;

/// <summary>
/// 通用输入框（GeneralPromptBox）的结果。确定的几种写法取同一个值。
/// </summary>
public enum GeneralPromptBoxResultType
{
    OK,
    Confirm = OK,
    Yes = OK,

    No,

    /// <summary>
    /// 取消或关闭
    /// </summary>
    Cancel,

    /// <summary>
    /// 已显示，尚未作答
    /// </summary>
    Show,
}
