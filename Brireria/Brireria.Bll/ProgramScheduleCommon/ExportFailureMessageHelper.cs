/*
 * Builds the user-facing text for an export failure. Texts come from the resource lookup the
 * caller passes in.
 */
using System;

namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 导出失败的提示文案
/// </summary>
public static class ExportFailureMessageHelper
{
    /// <summary>
    /// 原因取导出报出的文案，没有时按失败码取；withName 时带上导出项的名称
    /// </summary>
    public static string Build(string itemName, bool withName, ExportErrorCode errorCode, string? error, Func<string, string> getResource)
    {
        // Any non-empty error text takes priority over the code, so even with a Cancel code the
        // given text is shown.
        var reason = !string.IsNullOrEmpty(error)
            ? error
            : getResource(errorCode switch
            {
                ExportErrorCode.SpaceNotEnough => "Program_Export_Failed_NotEnoughSpace",
                ExportErrorCode.Cancel => "Program_Export_Failed_Cancel",
                _ => "Program_Export_Failed",
            });
        // With withName, the item name is format argument 0 and the reason is argument 1 of the
        // Program_Export_FailedItem resource.
        return withName ? string.Format(getResource("Program_Export_FailedItem"), itemName, reason) : reason;
    }
}
