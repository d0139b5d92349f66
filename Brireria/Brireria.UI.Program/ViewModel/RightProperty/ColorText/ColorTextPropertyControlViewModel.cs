/*
 * Edits the text style of a colourful-text widget through a shared text style panel. It saves the
 * widget after every style change and caps the font size at the container height.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.ColorfulText;
using Brireria.UI.Program.ViewModel.RightProperty.Common;

namespace Brireria.UI.Program.ViewModel.RightProperty.ColorText;

/// <summary>
/// 炫彩文字的属性面板：文字样式（ContentInfo.TextProperty），改后保存
/// </summary>
public class ColorTextPropertyControlViewModel : WidgetPropertyBaseViewModel
{
    public ColorTextPropertyControlViewModel()
    {
        // Every edit in the style panel saves the widget through SaveWidgetData.
        TextAttributes.PropertyChangedAction = SaveWidgetData;
    }

    /// <summary>
    /// 文字样式面板
    /// </summary>
    public TextAttributesBaseViewModel TextAttributes { get; } = new TextAttributesBaseViewModel();

    /// <summary>
    /// 窗口高度改变：字号不超过窗口高度
    /// </summary>
    public void OnContainerLayoutHeightPropertyChanged(int height)
    {
        // A zero or negative height is ignored. With height 40 and font size 48, the size becomes
        // 40, which also saves through the panel's change callback.
        if (height > 0 && TextAttributes.FontSize > height)
        {
            TextAttributes.FontSize = height;
        }
    }

    protected override void OnSetWidgetData(WidgetData? widgetData)
    {
        var info = widgetData?.GetMetadata<ColorfulTextMediaInfo>();
        if (info == null)
        {
            return;
        }
        // The setter may swap a null style for a new one, so the resulting object is written back
        // and the panel and the widget metadata share one instance.
        TextAttributes.TextPropertyInfo = info.ContentInfo.TextProperty;
        info.ContentInfo.TextProperty = TextAttributes.TextPropertyInfo;
    }
}
