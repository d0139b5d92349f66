using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;
using Brireria.Base.Utils.Models;

namespace Brireria.Base.TrackingPoint;

/// <summary>
/// 埋点：按事件类别和操作类型生成属性，写入日志（没有统计服务器）。
/// 属性由调用方的委托生成；生成或写入出错只记错误日志，不影响业务，返回 false。
/// </summary>
public class TrackingPointManager
{
    public static TrackingPointManager Instance => NormalSingleton<TrackingPointManager>.Instance;

    public bool TryTrackSuperProgram(SuperProgramOperationType operationType, Func<TrackingProperties> buildProperties) =>
        TryTrack("SuperProgram", operationType, buildProperties);

    public bool TryTrackProgramManagement(ProgramManagementOperationType operationType, Func<TrackingProperties> buildProperties) =>
        TryTrack("ProgramManagement", operationType, buildProperties);

    public bool TryTrackTerminalControl(TerminalControlOperationType operationType, Func<TrackingProperties> buildProperties) =>
        TryTrack("TerminalControl", operationType, buildProperties);

    public bool TryTrackScreenGroup(ScreenGroupOperationType operationType, Func<TrackingProperties> buildProperties) =>
        TryTrack("ScreenGroup", operationType, buildProperties);

    public bool TryTrackSearch(SearchOperationType operationType, Func<TrackingProperties> buildProperties) =>
        TryTrack("Search", operationType, buildProperties);

    internal bool TryTrack(string eventName, object operationType, Func<TrackingProperties> buildProperties)
    {
        try
        {
            NLogHelper.LogInfo(LogModuleType.Common, $"[TrackingPoint] {eventName}.{operationType} {buildProperties()}");
            return true;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Common, $"[TrackingPoint] {eventName}.{operationType} failed", ex);
            return false;
        }
    }
}
