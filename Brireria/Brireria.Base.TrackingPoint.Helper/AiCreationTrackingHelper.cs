/*
 * Keeps one static program-name delegate; the last SetProgramContext call wins, and
 * ClearProgramContext resets it to null.
 */
namespace Brireria.Base.TrackingPoint.Helper;

/// <summary>
/// AI 创作埋点的节目上下文：编辑页打开时注入取当前节目名的委托，关闭时清除
/// </summary>
public static class AiCreationTrackingHelper
{
    private static Func<string>? _programName;

    public static void SetProgramContext(Func<string> programName) => _programName = programName;

    public static void ClearProgramContext() => _programName = null;
}
