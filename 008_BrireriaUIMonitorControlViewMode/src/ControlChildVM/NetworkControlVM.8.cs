using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.UI.Common.View;
using Brireria.UI.MonitorControl.Properties;
using Brireria.UI.MonitorControl.ViewModel.Home;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    public partial class NetworkControlVM : AbsSettingControlViewModel
    {
        /// <summary>
        /// AP 提交结束（同 NetWorkPageVM 的 OnDone）：解除转圈；设备未变且成功时记下已下发的账号与功率并提示，
        /// 失败时按错误码提示。setAccount、setPower 为本次下发了账号、功率。
        /// </summary>
        private void OnSetApCompleted(ResultData<object> result, TreeItemModel target, bool setAccount, bool setPower)
        {
            UpdateApUi(() =>
            {
                bool isCurrent = ReferenceEquals(target, DeviceModel);
                bool isSuccess = result != null && result.IsSuccess;
                if (isCurrent && isSuccess)
                {
                    if (setAccount)
                    {
                        NameBack = Name;
                        PassWordBack = PassWord;
                        ChannelBack = Channel;
                    }

                    if (setPower)
                    {
                        ApPowerModeBack = ApPowerMode;
                    }
                }

                IsAPBtnRotating = false;
                RefreshApApplyState();
                if (!isCurrent)
                {
                    return;
                }

                if (isSuccess)
                {
                    NLogHelper.LogDebug("设置AP信息成功");
                    Interaction.ShowPopupWindow(Resources.ControlCompletedNotification, false);
                    return;
                }

                NLogHelper.LogDebug("设置AP信息失败");
                if (TryShowWifiSubBoardApplyFailed(result?.Code ?? 0))
                {
                    return;
                }

                var resourceKey = result?.Code switch
                {
                    -1004 => "ScreenCtl_SetErrorTimeout",
                    3 => "ApNameLengthExceedsLimit",
                    72 => "PureSymbolsNotAllowed",
                    _ => "ScreenCtl_SetReturnErrorCode"
                };
                BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed, ResourceDictionaryManager.GetResource(resourceKey), null, 3);
            });
        }
    }
}
