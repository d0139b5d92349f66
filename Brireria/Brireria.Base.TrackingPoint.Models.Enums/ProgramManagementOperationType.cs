namespace Brireria.Base.TrackingPoint.Models.Enums;

/// <summary>
/// 节目管理埋点的操作类型
/// </summary>
public enum ProgramManagementOperationType
{
    ProgramAction,
    UpdateProgram,
    Download,
}

/// <summary>
/// Returns the member name, so renaming a member changes the reported text.
/// </summary>
public static class ProgramManagementOperationTypeExtension
{
    /// <summary>
    /// 上报时写入的操作类型文本
    /// </summary>
    public static string ToDataString(this ProgramManagementOperationType operationType) => operationType.ToString();
}
