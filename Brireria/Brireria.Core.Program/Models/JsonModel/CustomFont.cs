/*
 * Defines the font and text-style models shared by text media. TextStyleInfo bundles a CustomFont
 * with colors, shadow, stroke, spacing and an EffectTypeInfo. FontProperty repeats the
 * glyph-related subset of those fields, without the background color or the effect. CustomFont
 * derives from ViewModelBase and sets its scalar properties through SetProperty, while the other
 * types are plain data classes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.Enums;
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.Models.JsonModel;

/// <summary>
/// 字体
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class CustomFont : ViewModelBase
{
    /// <summary>
    /// 字体族，首个为所用字体
    /// </summary>
    public ObservableCollection<string> Family { get; set; } = new ObservableCollection<string>();

    /// <summary>
    /// Size, Style and IsUnderline go through SetProperty, but Family does not. Replacing the whole
    /// collection bypasses SetProperty, although adding or removing items still raises the
    /// ObservableCollection's own change events.
    /// </summary>
    private int _size;
    public int Size { get => _size; set => SetProperty(ref _size, value); }

    private CustomFontStyle _style;
    public CustomFontStyle Style { get => _style; set => SetProperty(ref _style, value); }

    /// <summary>
    /// This is nullable, so an unset value stays distinct from false and is written to JSON as
    /// null.
    /// </summary>
    private bool? _isUnderline;
    public bool? IsUnderline { get => _isUnderline; set => SetProperty(ref _isUnderline, value); }
}

/// <summary>
/// 文字样式
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class TextStyleInfo
{
    /// <summary>
    /// Font and EffectTypeInfo start as new objects, so JSON lacking those keys still leaves them
    /// non-null.
    /// </summary>
    public CustomFont Font { get; set; } = new CustomFont();

    public string TextColor { get; set; }

    public string BackgroundColor { get; set; }

    public bool ShadowEnable { get; set; }

    public string ShadowColor { get; set; }

    public int ShadowRadius { get; set; }

    public int ShadowDx { get; set; }

    public int ShadowDy { get; set; }

    public int LetterSpacing { get; set; }

    public bool StrokeEnable { get; set; }

    public int StrokeWidth { get; set; }

    public string StrokeColor { get; set; }

    /// <summary>
    /// 彩字效果
    /// </summary>
    public EffectTypeInfo EffectTypeInfo { get; set; } = new EffectTypeInfo();
}

/// <summary>
/// 彩字效果：纹理效果时 TempTexturePath 为编辑时生成的纹理图片
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class EffectTypeInfo
{
    public ColorfulTextEffectType? EffectType { get; set; }

    public string TempTexturePath { get; set; }

    public string TexturePath { get; set; }
}

/// <summary>
/// 发给预览的字体样式（文字样式中与字形相关的部分）
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class FontProperty
{
    /// <summary>
    /// Unlike TextStyleInfo.Font, this has no initializer and is null until assigned.
    /// </summary>
    public CustomFont Font { get; set; }

    public string TextColor { get; set; }

    public int LetterSpacing { get; set; }

    public bool ShadowEnable { get; set; }

    public string ShadowColor { get; set; }

    public int ShadowRadius { get; set; }

    public int ShadowDx { get; set; }

    public int ShadowDy { get; set; }

    public bool StrokeEnable { get; set; }

    public int StrokeWidth { get; set; }

    public string StrokeColor { get; set; }
}
