/*
 * A bindable base node for the device tree. Each property setter goes through SetProperty so the
 * view is notified, and Children holds the nested nodes. Subclasses override IsGroup, Name and the
 * device fields. The base defaults describe an offline node with no IP or serial.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Uitls.Models;
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Model.Device;

/// <summary>
/// 设备树上的一项（分组或设备），绑定到设备树
/// </summary>
public class TreeItemModel : ViewModelBase
{
    private string _name;
    /// <summary>
    /// New nodes start out visible.
    /// </summary>
    private bool _isVisible = true;
    private bool _isItemSelected;
    private bool _isMultiSelected;
    /// <summary>
    /// New nodes start out expanded.
    /// </summary>
    private bool _isExpanded = true;

    /// <summary>
    /// 分组为分组ID，设备为 SN
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// 上级分组ID
    /// </summary>
    public string Pid { get; set; }

    /// <summary>
    /// 层级：根为 0，顶层分组与其下设备为 1
    /// </summary>
    public int Level { get; set; }

    public virtual string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public virtual bool IsGroup => false;

    /// <summary>
    /// The property itself cannot be reassigned, so the collection is changed in place. Being
    /// observable, it reports each addition and removal to the bound tree.
    /// </summary>
    public ObservableCollection<TreeItemModel> Children { get; } = new ObservableCollection<TreeItemModel>();

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public bool IsItemSelected
    {
        get => _isItemSelected;
        set => SetProperty(ref _isItemSelected, value);
    }

    public bool IsMultiSelected
    {
        get => _isMultiSelected;
        set => SetProperty(ref _isMultiSelected, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public virtual DeviceStatus Status => DeviceStatus.Offline;

    public virtual string IpAddress => null;

    public virtual string SN => null;
}
