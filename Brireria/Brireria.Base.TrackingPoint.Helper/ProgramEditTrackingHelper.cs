/*
 * Reports MediaTypeManager events. A missing program or page name is filled from context delegates
 * that are static and shared by all callers.
 */
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;

namespace Brireria.Base.TrackingPoint.Helper;

/// <summary>
/// 节目编辑埋点。编辑页打开时注入取节目名、当前页面名的委托，上报时未给出的名称从中取。
/// </summary>
public static class ProgramEditTrackingHelper
{
    private static Func<string>? _programName;
    private static Func<string>? _pageName;

    public static void SetProgramContext(Func<string> programName, Func<string> pageName)
    {
        _programName = programName;
        _pageName = pageName;
    }

    public static void ClearProgramContext()
    {
        _programName = null;
        _pageName = null;
    }

    public static void Track(MediaTypeManagerOperationType operationType, string programName, string pageName, string value = "")
    {
        // Names are resolved inside the property factory, so the delegates are read only when
        // TryTrack runs it. An empty argument falls back to the delegate, and then to "" when none
        // is set.
        TrackingPointManager.Instance.TryTrack("MediaTypeManager", operationType, () => new TrackingProperties()
            .Set("operationType", operationType.ToString())
            .Set("programName", string.IsNullOrEmpty(programName) ? _programName?.Invoke() ?? string.Empty : programName)
            .Set("pageName", string.IsNullOrEmpty(pageName) ? _pageName?.Invoke() ?? string.Empty : pageName)
            .Set("value", value));
    }
}
