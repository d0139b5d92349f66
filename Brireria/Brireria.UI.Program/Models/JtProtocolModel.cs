/*
 * Bindable row of the protocol table that holds a row number, the row's text and a selected flag,
 * each stored through ViewModelBase.SetProperty.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.Models;

/// <summary>
/// 交通协议表格的一行（行号、内容，当前选中组件的行高亮）
/// </summary>
public class JtProtocolModel : ViewModelBase
{
    private int _index;
    private string _context = string.Empty;
    private bool _isSelected;

    public int Index
    {
        get => _index;
        set => SetProperty(ref _index, value);
    }

    public string Context
    {
        get => _context;
        set => SetProperty(ref _context, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
