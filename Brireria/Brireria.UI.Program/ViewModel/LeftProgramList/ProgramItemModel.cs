/*
 * Holds one row of the program list: a fixed Uuid, a renamable Name, the program size and three
 * flags that raise change notifications through SetProperty. The row passes context-menu choices
 * and inline renames back to its owner through two callbacks keyed by the Uuid.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.ViewModel.LeftProgramList;

/// <summary>
/// 节目列表的一项
/// </summary>
public class ProgramItemModel : ViewModelBase
{
    private string _name;
    private bool _isSelected;
    private bool _isEdit;
    private bool _isRelated;

    public ProgramItemModel(string uuid, string name, double width, double height)
    {
        Uuid = uuid;
        _name = name;
        Width = width;
        Height = height;
    }

    public string Uuid { get; }

    public string Name { get => _name; set => SetProperty(ref _name, value); }

    /// <summary>
    /// Width and Height are plain auto-properties, so changing them raises no notification and a
    /// bound view keeps showing the values set at construction.
    /// </summary>
    public double Width { get; set; }

    public double Height { get; set; }

    /// <summary>
    /// 勾选（批量删除）
    /// </summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    /// <summary>
    /// 名称处于行内编辑
    /// </summary>
    public bool IsEdit { get => _isEdit; set => SetProperty(ref _isEdit, value); }

    /// <summary>
    /// 当前设备最近发布的节目
    /// </summary>
    public bool IsRelated { get => _isRelated; set => SetProperty(ref _isRelated, value); }

    /// <summary>
    /// 右键菜单：(uuid, 菜单码, 名称)
    /// </summary>
    public Action<string, int, string> RightButtonAction { get; set; }

    /// <summary>
    /// 行内重命名提交：(uuid, 新名称)
    /// </summary>
    public Action<string, string> RenameSaveAction { get; set; }
}
