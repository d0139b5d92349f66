/*
 * Changes the password of the online devices in the given list. It checks that the two
 * new-password boxes match, then runs DeviceListService.BatchChangePassword with the old and new
 * passwords on a worker thread. Afterwards it closes and passes the per-device results to the
 * callback.
 */
using System.Windows;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;

namespace Brireria.UI.Device.View;

/// <summary>
/// 批量修改密码：在线已登录的设备改用新密码，结果交给 onResults
/// </summary>
public partial class ChangePasswordView : Window
{
    private readonly List<DeviceModel> _devices;
    private readonly Action<List<DeviceOperationResult>> _onResults;

    public ChangePasswordView(List<DeviceModel> devices, Action<List<DeviceOperationResult>> onResults)
    {
        InitializeComponent();
        _devices = devices.Where(x => x.Status == DeviceStatus.Online).ToList();
        _onResults = onResults;
    }

    private async void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        // On a mismatch nothing is sent and the button stays enabled, so the user can retype and
        // confirm again.
        if (NewPassword.Password != ConfirmPassword.Password)
        {
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_PasswordNotMatch"), ResultType.Error, 3);
            return;
        }

        ConfirmButton.IsEnabled = false;
        string oldPassword = OldPassword.Password, newPassword = NewPassword.Password;
        var results = await Task.Run(() => DeviceListService.Instance.BatchChangePassword(_devices, oldPassword, newPassword));
        Close();
        _onResults?.Invoke(results);
    }
}
