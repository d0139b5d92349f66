/*
 * Finds the widgets on a scene's page that beautify cannot take, plus pictures beyond
 * AiBeautifyWidgetSupport.MaxSupportedImageCount, and deletes them through caller-supplied
 * actions. Scan walks containers in ascending ZOrder, so the lowest-layered pictures are kept and
 * later ones count as overflow. ApplyDeletes consumes a ScanResult from Scan and runs the delete,
 * container cleanup and save actions in that order.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// 美化前扫页里的控件：美化不支持的控件，与超出图片上限（AiBeautifyWidgetSupport.MaxSupportedImageCount）的图片，
/// 确认后从页里删掉。
/// </summary>
internal sealed class AiBeautifyMediaFilter
{
    /// <summary>
    /// Both lists hold widget Uuid strings in scan order; a widget lands in at most one of them.
    /// </summary>
    public sealed class ScanResult
    {
        public List<string> UnsupportedWidgetIds { get; } = new();

        public List<string> OverflowImageWidgetIds { get; } = new();

        public bool HasUnsupported => UnsupportedWidgetIds.Count > 0;

        public bool HasOverflowImages => OverflowImageWidgetIds.Count > 0;
    }

    public ScanResult Scan(SceneData? scene)
    {
        var result = new ScanResult();
        var images = 0;
        // A null scene, page or container contents gives an empty result instead of throwing.
        foreach (var widget in scene?.Page?.WidgetContainers.OrderBy(c => c.ZOrder).SelectMany(c => c.Contents?.Widgets ?? Enumerable.Empty<WidgetData>()) ?? Enumerable.Empty<WidgetData>())
        {
            if (!AiBeautifyWidgetSupport.IsSupported(widget.Type))
            {
                result.UnsupportedWidgetIds.Add(widget.Uuid.ToString());
            }
            else if (string.Equals(widget.Type, "PICTURE", StringComparison.OrdinalIgnoreCase) && ++images > AiBeautifyWidgetSupport.MaxSupportedImageCount)
            {
                result.OverflowImageWidgetIds.Add(widget.Uuid.ToString());
            }
        }
        return result;
    }

    /// <summary>删掉扫出的控件与删空的窗口，然后保存</summary>
    public void ApplyDeletes(SceneData? scene, ScanResult scan, Action<string> deleteWidgetById, Action deleteEmptyContainers, Action saveData)
    {
        // Unsupported ids are deleted first, then overflow pictures.
        foreach (var id in scan.UnsupportedWidgetIds.Concat(scan.OverflowImageWidgetIds))
        {
            deleteWidgetById(id);
        }
        // Runs after every widget delete so that containers emptied by those deletes are caught;
        // saving comes last so it stores the final state.
        deleteEmptyContainers();
        saveData();
    }
}
