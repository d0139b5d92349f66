/*
 * Lists the online devices from the given list, each with an editable new alias. On confirm it
 * applies only the names that changed, through DeviceListService.BatchRename on a worker thread,
 * then closes and hands the per-device results to the callback.
 */
using System.Windows;
using brireria.Core.Device.Model.Device;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;

namespace Brireria.UI.Device.View;

/// <summary>
/// 批量重命名：每台在线已登录设备一行新名称，确定后在设备上改名，结果交给 onResults
/// </summary>
public partial class BatchRenameView : Window
{
    private readonly List<RenameRow> _rows;
    private readonly Action<List<DeviceOperationResult>> _onResults;

    public BatchRenameView(List<DeviceModel> devices, Action<List<DeviceOperationResult>> onResults)
    {
        InitializeComponent();
        // Devices that are not Online are dropped here, so they never get a row; each row starts
        // with the device's current alias.
        _rows = devices.Where(x => x.Status == DeviceStatus.Online).Select(x => new RenameRow { Device = x, AliasName = x.AliasName }).ToList();
        _onResults = onResults;
        Rows.ItemsSource = _rows;
    }

    private async void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        ConfirmButton.IsEnabled = false;
        // Blank or whitespace rows, and rows whose trimmed text equals the current alias, are
        // skipped. For example, " Lobby " typed against "Lobby" produces no rename.
        var renames = _rows.Where(x => !string.IsNullOrWhiteSpace(x.AliasName) && x.AliasName.Trim() != x.Device.AliasName)
            .Select(x => (x.Device, x.AliasName.Trim())).ToList();
        var results = await Task.Run(() => DeviceListService.Instance.BatchRename(renames));
        Close();
        _onResults?.Invoke(results);
    }

    /// <summary>
    /// 一台设备与它的新名称
    /// </summary>
    public class RenameRow
    {
        public DeviceModel Device { get; set; }

        public string AliasName { get; set; }
    }
}
