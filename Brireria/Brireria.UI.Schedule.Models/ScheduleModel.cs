/*
 * One bindable row of the schedule list. Name, selection, edit state, size and visibility raise
 * change notifications through SetProperty. Width, Height, the two times, IsOther and
 * TotalDuration are plain properties, so changing them after binding raises no notification. Uuid
 * is fixed at construction and is the key that the right-click and rename callbacks pass back.
 */
using System.Windows;
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Schedule.Models;

/// <summary>
/// 排期列表的一项
/// </summary>
public class ScheduleModel : ViewModelBase
{
    private string _name;
    private bool _isSelected;
    private bool _isEdit;
    private long _size;
    private Visibility _visibility = Visibility.Visible;

    public ScheduleModel(string uuid, string name, double width, double height, DateTime desktopCreateTime, DateTime desktopUpdateTime)
    {
        Uuid = uuid;
        // Assigns the field directly, so building the row raises no change notification.
        _name = name;
        Width = width;
        Height = height;
        DesktopCreateTime = desktopCreateTime;
        DesktopUpdateTime = desktopUpdateTime;
    }

    public string Uuid { get; }

    public string Name { get => _name; set => SetProperty(ref _name, value); }

    public double Width { get; set; }

    public double Height { get; set; }

    public DateTime DesktopCreateTime { get; set; }

    public DateTime DesktopUpdateTime { get; set; }

    /// <summary>
    /// 分辨率与所选设备不同（“其他”页签）
    /// </summary>
    public bool IsOther { get; set; }

    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    /// <summary>
    /// 名称处于行内编辑
    /// </summary>
    public bool IsEdit { get => _isEdit; set => SetProperty(ref _isEdit, value); }

    /// <summary>
    /// 节目文件总大小（字节），悬停时刷新
    /// </summary>
    public long Size { get => _size; set => SetProperty(ref _size, value); }

    /// <summary>
    /// Unlike Size, this raises no change notification.
    /// </summary>
    public long TotalDuration { get; set; }

    public Visibility Visibility { get => _visibility; set => SetProperty(ref _visibility, value); }

    /// <summary>
    /// 右键菜单：(uuid, 菜单码, 名称)
    /// </summary>
    public Action<string, int, string> RightButtonAction { get; set; }

    /// <summary>
    /// 行内重命名提交：(uuid, 新名称)
    /// </summary>
    public Action<string, string> RenameSaveAction { get; set; }
}
