/*
 * Turns operation parameters into TrackingProperties for super-program, schedule, search,
 * screen-group and screen-resolution events. The import and schedule builders all go through
 * BuildSuperProgramProperties with a fixed operation type. Screen resolution goes through
 * TerminalControlTrackingHelper.BuildProperties, so each family shares one key set. Enum values
 * are written by member name.
 */
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;

namespace Brireria.Base.TrackingPoint.Helper;

/// <summary>
/// 由各操作的参数生成埋点属性
/// </summary>
public static class TrackingPointBuilder
{
    /// <summary>
    /// The parameters end with reason, modelId, value, and the wrapper builders pass their
    /// arguments in that order. Every super-program event therefore carries the same eight keys.
    /// </summary>
    public static TrackingProperties BuildSuperProgramProperties(SuperProgramOperationType operationType, string terminalType,
        string sn, string programName, bool success, string reason, string modelId, string value) =>
        new TrackingProperties().Set("operationType", operationType.ToString()).Set("terminalType", terminalType)
            .Set("sn", sn).Set("programName", programName).Set("success", success).Set("reason", reason)
            .Set("modelId", modelId).Set("value", value);

    /// <summary>
    /// 导入排期；value 为导入来源
    /// </summary>
    public static TrackingProperties BuildImportSuperProgramProperties(string terminalType, string sn, string programName,
        bool success, string reason, string value, string modelId) =>
        BuildSuperProgramProperties(SuperProgramOperationType.Import, terminalType, sn, programName, success, reason, modelId, value);

    /// <summary>
    /// Delete and new-schedule events send empty modelId and value, so those keys are still
    /// present.
    /// </summary>
    public static TrackingProperties BuildDeleteScheduleProperties(string terminalType, string sn, string programName,
        bool success, string reason) =>
        BuildSuperProgramProperties(SuperProgramOperationType.Delete, terminalType, sn, programName, success, reason, "", "");

    public static TrackingProperties BuildNewScheduleProperties(string terminalType, string sn, string programName,
        bool success, string reason = "") =>
        BuildSuperProgramProperties(SuperProgramOperationType.CreateNew, terminalType, sn, programName, success, reason, "", "");

    /// <summary>
    /// 搜索设备；snList 为搜到的设备序列号，逗号分隔
    /// </summary>
    public static TrackingProperties BuildSearchProperties(SearchOperationType operationType, bool success, string snList) =>
        new TrackingProperties().Set("operationType", operationType.ToString()).Set("success", success).Set("snList", snList);

    public static TrackingProperties BuildScreenGroupProperties(ScreenGroupOperationType operationType, string groupName, string value) =>
        new TrackingProperties().Set("operationType", operationType.ToString()).Set("groupName", groupName).Set("value", value);

    /// <summary>
    /// Width and height become the value text: 1920 and 1080 give "1920x1080".
    /// </summary>
    public static TrackingProperties BuildScreenResolutionProperties(ControlPageName pageName, string terminalType, string sn,
        int width, int height, bool success, string reason, string modelId) =>
        TerminalControlTrackingHelper.BuildProperties(TerminalControlOperationType.ScreenResolution, pageName, terminalType, sn,
            success, $"{width}x{height}", reason, modelId);
}
