/*
 * Picks Error or Success from the flag and shows the shared toast with its default timing and
 * placement.
 */
using Brireria.UI.Common.Enum;

namespace Brireria.UI.Common.View;

/// <summary>
/// 弹出一条结果提示（ResultBox）
/// </summary>
public static class Interaction
{
    public static void ShowPopupWindow(string message, bool isError) =>
        ResultBox.Instance.ShowResult(message, isError ? ResultType.Error : ResultType.Success);
}
