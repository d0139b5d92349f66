/*
 * Holds one device found by an IP search as a row in the search list. The serial, row number,
 * alias, product and address are fixed at construction; only the selection flag can change.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Device.Models;

/// <summary>
/// 按 IP 搜索到的一台设备（搜索列表的一行，可勾选）
/// </summary>
public class AppointIpDeviceModel : ViewModelBase
{
    private bool _isSelected;

    public AppointIpDeviceModel(string sn, int index, string aliasName, string productName, string ipAddress)
    {
        Sn = sn;
        Index = index;
        AliasName = aliasName;
        ProductName = productName;
        IpAddress = ipAddress;
    }

    public string Sn { get; }

    /// <summary>
    /// 行号，从 1 起
    /// </summary>
    public int Index { get; }

    public string AliasName { get; }

    public string ProductName { get; }

    public string IpAddress { get; }

    public bool IsSelected
    {
        get => _isSelected;
        // IsSelected is the only member that changes after construction, and it is set through the
        // base class's SetProperty rather than by plain assignment.
        set => SetProperty(ref _isSelected, value);
    }
}
