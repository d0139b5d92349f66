/*
 * Scans a scene page's widgets once to decide whether beautify can be offered.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// 页里还没有美化记录时，是否给出"美化"按钮：至少有一个美化支持的图片或文本控件。
/// </summary>
internal static class AiBeautifyCapsuleEligibility
{
    public static bool HasEligiblePictureOrText(SceneData? scene)
    {
        // Any null along the scene, page and containers chain gives false. A container with no
        // widgets is skipped, and the scan stops at the first supported type.
        return scene?.Page?.WidgetContainers?
            .SelectMany(c => c.Contents?.Widgets ?? Enumerable.Empty<WidgetData>())
            .Any(w => AiBeautifyWidgetSupport.IsSupported(w.Type)) == true;
    }
}
