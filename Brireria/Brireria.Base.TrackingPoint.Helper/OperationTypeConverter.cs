/*
 * Each method returns the enum's numeric value as decimal text, so a member with value 3 becomes
 * "3" and renumbering members changes what is reported.
 */
using Brireria.Base.TrackingPoint.Models.Enums;

namespace Brireria.Base.TrackingPoint.Helper;

/// <summary>
/// 埋点枚举转为上报文本：按枚举数值
/// </summary>
public static class OperationTypeConverter
{
    public static string ToTerminalTypeString(TerminalType terminalType) => ((int)terminalType).ToString();

    public static string ToTriggerTypeString(TriggerType triggerType) => ((int)triggerType).ToString();

    public static string ToSourceTypeString(SourceType sourceType) => ((int)sourceType).ToString();
}
