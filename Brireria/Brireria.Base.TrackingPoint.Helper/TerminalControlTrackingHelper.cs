/*
 * Reports terminal control results through TryTrackTerminalControl, building the property set only
 * inside the factory it passes.
 */
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;

namespace Brireria.Base.TrackingPoint.Helper;

/// <summary>
/// 终端控制操作结果埋点
/// </summary>
public static class TerminalControlTrackingHelper
{
    public static void Track(TerminalControlOperationType operationType, ControlPageName pageName, string terminalType, string sn,
        bool success, string value, string reason, string modelId) =>
        TrackingPointManager.Instance.TryTrackTerminalControl(operationType,
            () => BuildProperties(operationType, pageName, terminalType, sn, success, value, reason, modelId));

    /// <summary>
    /// Enum fields are stored by member name via ToString, unlike OperationTypeConverter's numbers;
    /// TrackingPointBuilder reuses this method for screen resolution events.
    /// </summary>
    internal static TrackingProperties BuildProperties(TerminalControlOperationType operationType, ControlPageName pageName,
        string terminalType, string sn, bool success, string value, string reason, string modelId) =>
        new TrackingProperties().Set("operationType", operationType.ToString()).Set("pageName", pageName.ToString())
            .Set("terminalType", terminalType).Set("sn", sn).Set("success", success).Set("value", value)
            .Set("reason", reason).Set("modelId", modelId);
}
