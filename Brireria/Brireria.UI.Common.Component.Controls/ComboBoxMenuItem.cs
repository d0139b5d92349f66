using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Common.Component.Controls;

/// <summary>
/// 下拉框的一项：显示 Name，Data 为该项代表的值
/// </summary>
public class ComboBoxMenuItem : ViewModelBase
{
    private string? _name;

    public string? Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public object? Data { get; set; }

    /// <summary>
    /// 是否可编辑名称
    /// </summary>
    public bool CanEdit { get; set; }

    /// <summary>
    /// 是否为用户自定义的项
    /// </summary>
    public bool IsCustom { get; set; }
}
