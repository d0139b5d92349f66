/*
 * Wraps a cloud template item for one list card, exposing its id, name, thumbnail URL and a
 * width×height label, all read straight from the wrapped item.
 */
using Brireria.BLL.Cloud.Template;

namespace Brireria.UI.Program.ViewModel.BottomTab;

/// <summary>
/// 模版列表中的一张卡片
/// </summary>
public class TemplateItemViewModel
{
    public TemplateItemViewModel(TemplateItem template)
    {
        Template = template;
    }

    public TemplateItem Template { get; }

    public string Id => Template.Id;

    public string Name => Template.Name;

    public string ThumbnailUrl => Template.ThumbnailUrl;

    /// <summary>
    /// 设计尺寸，如 "1920×1080"
    /// </summary>
    public string SizeText => $"{Template.Width}×{Template.Height}";
}
