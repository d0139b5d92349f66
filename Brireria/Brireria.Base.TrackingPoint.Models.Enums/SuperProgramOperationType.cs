namespace Brireria.Base.TrackingPoint.Models.Enums;

/// <summary>
/// 排期（超级节目）埋点的操作类型
/// </summary>
public enum SuperProgramOperationType
{
    /// <summary>
    /// Reported by member name, so renaming changes the reported values.
    /// </summary>
    CreateNew,
    Edit,
    Rename,
    Copy,
    Delete,
    Import,
    Export,
    UDiskPlay,
}
