/*
 * Logs in a given list of devices with one typed password. The constructor shows the device
 * aliases joined by "、". The confirm handler runs DeviceListService.BatchLogin on a worker thread
 * and counts the failures. Closing the window, whether after a full success or by the user, calls
 * the callback passed in.
 */
using System.Windows;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;

namespace Brireria.UI.Device.View;

/// <summary>
/// 批量登录：用输入的密码登录选中的在线未登录设备，关窗后调 onWindowClosed
/// </summary>
public partial class BatchLoginView : Window
{
    private readonly List<DeviceModel> _devices;

    public BatchLoginView(List<DeviceModel> devices, Action onWindowClosed)
    {
        InitializeComponent();
        _devices = devices;
        DeviceNames.Text = string.Join("、", devices.Select(x => x.AliasName));
        Closed += (_, _) => onWindowClosed?.Invoke();
    }

    private async void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        // The button stays disabled during the call so a second click cannot start another batch.
        // It is re-enabled only on failure, because success closes the window.
        ConfirmButton.IsEnabled = false;
        var password = Password.Password;
        var results = await Task.Run(() => DeviceListService.Instance.BatchLogin(_devices, password));
        int failed = results.Count(x => !x.Success);
        if (failed == 0)
        {
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_LoginSuccess"), ResultType.Success, 3);
            Close();
            return;
        }

        // The number of failed devices fills the resource string's placeholder; for example, 2
        // failures out of 5 devices shows 2.
        ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("Device_BatchLoginFailed"), failed), ResultType.Error, 3);
        ConfirmButton.IsEnabled = true;
    }
}
