/*
 * Edits a TextStyleInfo through bindable properties for font family, size, bold, italic, underline
 * and colours. Each setter applies its change through Change, which raises that property's
 * notification and then calls PropertyChangedAction, so the owning panel reacts to every single
 * edit. Assigning TextPropertyInfo swaps the whole style, refreshes all bindings and does not call
 * the action.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.UI.Program.ViewModel.RightProperty.Common;

/// <summary>
/// 文字样式面板（字体、字号、粗体、斜体、下划线、颜色）：改的是 TextPropertyInfo，
/// 每次修改后调用 PropertyChangedAction（由所在的组件面板推送预览并保存）
/// </summary>
public class TextAttributesBaseViewModel : ViewModelBase
{
    private TextStyleInfo _textPropertyInfo = new TextStyleInfo();

    /// <summary>
    /// 样式改变后的处理
    /// </summary>
    public Action? PropertyChangedAction { get; set; }

    /// <summary>
    /// 可选的字体名
    /// </summary>
    public ObservableCollection<string> FontList { get; } =
        new ObservableCollection<string>(CustomFontManager.Instance.AllFontList.Select(x => x.FontFamilyName));

    /// <summary>
    /// 编辑的文字样式；换一个样式时刷新全部属性
    /// </summary>
    public TextStyleInfo TextPropertyInfo
    {
        get => _textPropertyInfo;
        set
        {
            // Null is replaced with a new style and a missing Font is created, so the getters
            // below can use Font without checks.
            _textPropertyInfo = value ?? new TextStyleInfo();
            _textPropertyInfo.Font ??= new CustomFont();
            // A null property name tells listeners that every property may have changed.
            RaisePropertyChanged(null);
        }
    }

    public string FontFamily
    {
        // An empty family list reads as the default font name; the setter leaves exactly one name
        // in the list.
        get => TextPropertyInfo.Font.Family.FirstOrDefault() ?? CustomFontManager.DefaultFontName;
        set => Change(() =>
        {
            TextPropertyInfo.Font.Family.Clear();
            TextPropertyInfo.Font.Family.Add(value);
        });
    }

    public int FontSize
    {
        get => TextPropertyInfo.Font.Size;
        set => Change(() => TextPropertyInfo.Font.Size = value);
    }

    public bool IsBold
    {
        get => TextPropertyInfo.Font.Style is CustomFontStyle.BOLD or CustomFontStyle.BOLD_ITALIC;
        // Bold and italic share one Style value, so each setter rebuilds it from the other flag's
        // current state: turning bold on while italic is set gives BOLD_ITALIC.
        set => Change(() => TextPropertyInfo.Font.Style = ToStyle(value, IsItalic));
    }

    public bool IsItalic
    {
        get => TextPropertyInfo.Font.Style is CustomFontStyle.ITALIC or CustomFontStyle.BOLD_ITALIC;
        set => Change(() => TextPropertyInfo.Font.Style = ToStyle(IsBold, value));
    }

    public bool IsUnderline
    {
        // A null underline value reads as false.
        get => TextPropertyInfo.Font.IsUnderline == true;
        set => Change(() => TextPropertyInfo.Font.IsUnderline = value);
    }

    public string TextColor
    {
        get => TextPropertyInfo.TextColor;
        set => Change(() => TextPropertyInfo.TextColor = value);
    }

    public string BackgroundColor
    {
        get => TextPropertyInfo.BackgroundColor;
        set => Change(() => TextPropertyInfo.BackgroundColor = value);
    }

    private static CustomFontStyle ToStyle(bool bold, bool italic) =>
        bold ? (italic ? CustomFontStyle.BOLD_ITALIC : CustomFontStyle.BOLD) : (italic ? CustomFontStyle.ITALIC : CustomFontStyle.NORMAL);

    /// <summary>
    /// CallerMemberName fills in the calling property's name, for example FontSize, so each setter
    /// notifies only itself.
    /// </summary>
    private void Change(Action change, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        change();
        RaisePropertyChanged(propertyName);
        PropertyChangedAction?.Invoke();
    }
}
