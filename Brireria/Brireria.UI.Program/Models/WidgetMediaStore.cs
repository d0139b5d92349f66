/*
 * Bindable record of one imported media file: identity, paths, hash, size, media type and several
 * state flags. Only IsChecked goes through SetProperty; the others are plain auto-properties.
 */
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Models.Enum;

namespace Brireria.UI.Program.Models;

/// <summary>
/// 媒体库中的一个文件（已导入的图片、GIF、视频）
/// </summary>
public class WidgetMediaStore : ViewModelBase
{
    private bool _isChecked;

    /// <summary>
    /// Each new instance gets a fresh GUID string unless loaded data overwrites it.
    /// </summary>
    public string Uuid { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// 文件路径（导入时的原始路径）
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Computed from FilePath on each read, so it is empty when FilePath is empty.
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(FilePath);

    public string Md5 { get; set; } = string.Empty;

    public long FileSize { get; set; }

    /// <summary>
    /// 缩略图路径（图片即其本身）
    /// </summary>
    public string ThumbnailPath { get; set; } = string.Empty;

    public MediaStoreType FileExtendType { get; set; }

    public bool IsAiGenerated { get; set; }

    /// <summary>
    /// 当前控件不支持的类型不能拖到画布上
    /// </summary>
    public bool CanAddToScreen { get; set; } = true;

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }

    /// <summary>
    /// 文件在盘上；文件丢失时与下面三项一起清掉，列表重新检查它
    /// </summary>
    public bool IsExist { get; set; } = true;

    public bool IsProcessed { get; set; } = true;

    public bool IsLoadcompleted { get; set; } = true;

    /// <summary>
    /// 显示时长（视频、音频）
    /// </summary>
    public bool IsVisDurationTime { get; set; }
}
