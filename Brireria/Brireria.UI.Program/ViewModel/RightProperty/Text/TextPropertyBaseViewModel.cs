/*
 * Backs the property panel for text widgets by loading the selected widget's RichTextInfo
 * metadata, exposing alignment and style from the first text attribute, and saving every change
 * through SaveWidgetData. Selecting a widget runs OnSetWidgetData, which calls LoadTextInfo to
 * guarantee at least one attribute and to bind the first attribute's style to the TextAttributes
 * panel. Alignment setters write to every paragraph. Style edits reach the rest through
 * PropertyChangedAction. The canvas edit box returns its result through OnConfirm, which replaces
 * the metadata and reloads.
 */
using System.Windows.Input;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.Models.JsonModel.Table;
using Brireria.UI.Program.ViewModel.RightProperty.Common;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Program.ViewModel.RightProperty.Text;

/// <summary>
/// 文本组件（富文本、弧形文字）的属性面板：文字在画布上的编辑框（TextEditControl）里改，
/// 面板改对齐与文字样式（第一段文字的属性，改后全部段落一起改）
/// </summary>
public class TextPropertyBaseViewModel : WidgetPropertyBaseViewModel
{
    private RichTextInfo _textInfo = new RichTextInfo();

    public TextPropertyBaseViewModel()
    {
        // The command can always execute and does the same as a double-click: it asks the editor,
        // through EditTextAction, to open the edit box for this panel.
        EditTextCommand = new DelegateCommand<object>(_ => EditTextAction?.Invoke(this), _ => true);
        // The first attribute is skipped because LoadTextInfo already gave it the panel's value,
        // so only the later paragraphs need the copy before saving.
        TextAttributes.PropertyChangedAction = () =>
        {
            foreach (var attribute in TextInfo.Content.TextAttributes.Skip(1))
            {
                attribute.TextInfo = TextAttributes.TextPropertyInfo;
            }
            SaveWidgetData();
        };
    }

    /// <summary>
    /// 打开画布上的文字编辑框（编辑器设置）
    /// </summary>
    public Action<TextPropertyBaseViewModel>? EditTextAction { get; set; }

    public ICommand EditTextCommand { get; }

    /// <summary>
    /// 组件的文字（Metadata）
    /// </summary>
    public RichTextInfo TextInfo
    {
        get => _textInfo;
        private set => SetProperty(ref _textInfo, value);
    }

    /// <summary>
    /// 文字样式面板
    /// </summary>
    public TextAttributesBaseViewModel TextAttributes { get; } = new TextAttributesBaseViewModel();

    /// <summary>
    /// 水平对齐：LEFT、CENTER、RIGHT
    /// </summary>
    public string HorizontalAliment
    {
        // Falls back to LEFT while the attribute list is empty, before LoadTextInfo has added the
        // default attribute.
        get => FirstAttribute?.HorizontalAlignment ?? "LEFT";
        set => SetAlignment(a => a.HorizontalAlignment = value, nameof(HorizontalAliment));
    }

    /// <summary>
    /// 垂直对齐：TOP、CENTER、BOTTOM
    /// </summary>
    public string VerticalAliment
    {
        get => FirstAttribute?.VertialAlignment ?? "TOP";
        set => SetAlignment(a => a.VertialAlignment = value, nameof(VerticalAliment));
    }

    /// <summary>
    /// 编辑框里改了水平对齐
    /// </summary>
    public Action<string> HorAction => value => HorizontalAliment = value;

    /// <summary>
    /// 编辑框里改了垂直对齐
    /// </summary>
    public Action<string> VerAction => value => VerticalAliment = value;

    /// <summary>
    /// This is null only while the attribute list is empty; after LoadTextInfo the list has at
    /// least one entry.
    /// </summary>
    private TextAttribute? FirstAttribute => TextInfo.Content.TextAttributes.FirstOrDefault();

    /// <summary>
    /// 编辑框确认时的处理：编辑后的文字写回组件并保存
    /// </summary>
    public Action<RichTextInfo> OnConfirm() => info =>
    {
        // With no widget selected, the confirmed text is dropped and nothing is saved.
        if (SelectWidget == null)
        {
            return;
        }
        // The metadata is replaced before the reload, so the saved widget and the panel hold the
        // same RichTextInfo.
        SelectWidget.Metadata = info;
        LoadTextInfo(info);
        SaveWidgetData();
    };

    /// <summary>
    /// 窗口高度改变：字号不超过窗口高度
    /// </summary>
    public void OnContainerLayoutHeightPropertyChanged(int height)
    {
        // Example: height 24 with font size 32 lowers the font size to 24; a height of 0 or less
        // is ignored.
        if (height > 0 && TextAttributes.FontSize > height)
        {
            TextAttributes.FontSize = height;
        }
    }

    /// <summary>
    /// 双击画布上的文字：打开编辑框
    /// </summary>
    public override void OnWidgetDoubleClick()
    {
        EditTextAction?.Invoke(this);
    }

    protected override void OnSetWidgetData(WidgetData? widgetData)
    {
        // A null widget or missing metadata loads an empty RichTextInfo, which LoadTextInfo then
        // fills with one default attribute.
        LoadTextInfo(widgetData?.GetMetadata<RichTextInfo>() ?? new RichTextInfo());
    }

    private void LoadTextInfo(RichTextInfo info)
    {
        TextInfo = info;
        // This default attribute is what makes the null-forgiving FirstAttribute below non-null.
        if (info.Content.TextAttributes.Count == 0)
        {
            info.Content.TextAttributes.Add(new TextAttribute { HorizontalAlignment = "LEFT", VertialAlignment = "TOP" });
        }
        TextAttributes.TextPropertyInfo = FirstAttribute!.TextInfo;
        FirstAttribute.TextInfo = TextAttributes.TextPropertyInfo;
        // Both alignment getters read from the new TextInfo, so the bindings must be told to
        // re-read them.
        RaisePropertyChanged(nameof(HorizontalAliment));
        RaisePropertyChanged(nameof(VerticalAliment));
    }

    /// <summary>
    /// The setter is applied to every paragraph, the first included; the change is raised, then the
    /// program is saved.
    /// </summary>
    private void SetAlignment(Action<TextAttribute> set, string propertyName)
    {
        foreach (var attribute in TextInfo.Content.TextAttributes)
        {
            set(attribute);
        }
        RaisePropertyChanged(propertyName);
        SaveWidgetData();
    }
}
