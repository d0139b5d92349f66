/*
 * Plain row data for the failure-detail list; both fields may stay null.
 */
namespace Brireria.UI.Common.View;

/// <summary>
/// 批量操作失败明细中的一行
/// </summary>
public class DeviceOperation
{
    public string? DeviceName { get; set; }

    public string? FailureReason { get; set; }
}
