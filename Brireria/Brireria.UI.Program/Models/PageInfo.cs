/*
 * Bindable entry for one page in the page strip. The name, serial number, thumbnail path and the
 * selection and fold flags can change, and each is stored through SetProperty. The page Uuid is
 * set once in the constructor.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.Models;

/// <summary>
/// 页条上的一页：名称、序号、页 uuid、缩略图、选中与是否折叠页
/// </summary>
public class PageInfo : ViewModelBase
{
    private string _name;
    private int _serialNumber;
    private string _thumbnail;
    private bool _isSelected;
    private bool _isFoldPage;

    public PageInfo(string name, int serialNumber, Guid uuid, string thumbnail)
    {
        _name = name;
        _serialNumber = serialNumber;
        Uuid = uuid;
        _thumbnail = thumbnail;
    }

    /// <summary>
    /// Read-only, so it stays the page's stable identity while its name and serial number change.
    /// </summary>
    public Guid Uuid { get; }

    public string Name { get => _name; set => SetProperty(ref _name, value); }

    /// <summary>从 1 起的序号</summary>
    public int SerialNumber { get => _serialNumber; set => SetProperty(ref _serialNumber, value); }

    /// <summary>缩略图文件路径</summary>
    public string Thumbnail { get => _thumbnail; set => SetProperty(ref _thumbnail, value); }

    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    public bool IsFoldPage { get => _isFoldPage; set => SetProperty(ref _isFoldPage, value); }
}
