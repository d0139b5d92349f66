using System.Reflection;
using brireria.Core.Device.Model.Device;
using Brireria.Bll.Device.Log;
using Brireria.Bll.Model.Device;
using Brireria.UI.Device.ViewModel.List;
using Xunit;

namespace Brireria.Tests.DeviceServices;

/// <summary>
/// Part 005's device tree view model (DeviceListViewModel over AbsDeviceListViewModel). Its publish of
/// SelectDeviceTreeItem names WPF's DispatcherPriority, so the selection is checked where the tree
/// hands it on WPF-free: its own device-bound side (LogService) and MainPageSelectionChanged.
/// </summary>
public class DeviceTreeViewModelTests
{
    private static TreeDeviceItemModel Device(string sn, string ip) => new(new DeviceModel { Sn = sn, IpAddress = ip, AliasName = "screen", Status = DeviceStatus.Online });

    [Fact]
    public void TreeSelection_OneDeviceThenTwo_ReachesTheDeviceBoundViewModels()
    {
        TreeDeviceItemModel a = Device("A1", "127.0.0.1"), b = Device("B2", "127.0.0.2");
        var tree = new DeviceListViewModel { TreeViewItems = new TreeGroupItemModel { Id = DeviceModel.GROUPROOTNODE, Children = { a, b } } };
        var handedOn = new List<IReadOnlyList<TreeDeviceItemModel>>();
        tree.MainPageSelectionChanged += (_, e) => handedOn.Add(e.SelectedDevices);

        tree.HandleClickWithModifiers(a, false, false);
        Assert.Same(a, tree.SelectedTreeItemModel);
        Assert.Same(a.DeviceModel, LogService.Instance.DeviceModel);
        Assert.Equal(new[] { a }, handedOn.Last());

        tree.HandleClickWithModifiers(b, true, false);
        Assert.Equal(new[] { a, b }, handedOn.Last());
    }

    /// <summary>Named fault: the search filter threw on a device without an IP address or SN.</summary>
    [Fact]
    public void Filter_DeviceWithoutIpOrSn_IsMatchedOnTheOtherFields()
    {
        TreeDeviceItemModel noIp = Device("X1", null), noSn = Device(null, "127.0.0.9");
        typeof(AbsDeviceListViewModel).GetMethod("FilterTreeViewItems", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(new DeviceListViewModel(), new object[] { new TreeGroupItemModel { Children = { noIp, noSn } }, AbsDeviceListViewModel.DeviceFilterType.All, "X1" });
        Assert.True(noIp.IsVisible);
        Assert.False(noSn.IsVisible);
    }
}
