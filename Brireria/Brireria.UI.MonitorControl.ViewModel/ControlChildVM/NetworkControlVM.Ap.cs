/*
 * Reads and changes a device's access point settings: on/off, client isolation, power mode, name,
 * password and channel. Each setting has a Back twin that holds the last value the device
 * confirmed. The read callbacks set both values. The write callbacks copy the live value into Back
 * on success, or invert it on failure. The Has…Changes checks compare each pair to decide whether
 * Apply is enabled. Writes go through NetWorkService.Instance with result callbacks, and when
 * IsSpecificConnection(1) holds, a warning dialog must be confirmed before anything is sent.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Model.Protocol;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;

using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.Properties;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.Base.Threading;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    public partial class NetworkControlVM : AbsSettingControlViewModel
    {
        /// <summary>
        /// If the result or its data is null, this falls back to the entry with Mvalue 0. A
        /// reported value that is not in ApPowerModeList leaves both properties null, which makes
        /// HasApPowerChanges false.
        /// </summary>
        private void OnGetApPowerInfoResult(ResultData<ApPowerInfo> info)
        {
            if (info != null && info.Data != null)
            {
                ApPowerModeBack = ApPowerMode = ApPowerModeList.FirstOrDefault(x => x.Mvalue == info.Data.value);
                NLogHelper.LogDebug("获取AP功率信息成功");
            }
            else
            {
                ApPowerModeBack = ApPowerMode = ApPowerModeList.FirstOrDefault(x => x.Mvalue == 0);
                NLogHelper.LogDebug("获取AP功率信息失败");
            }

            // Each of the four read callbacks ends here on success and failure alike, so every
            // finished query lowers the loading count once.
            DecrementLoadingCount();
        }

        /// <summary>
        /// Setting the live and baseline flags together means nothing counts as changed. A null or
        /// failed result leaves isolation off.
        /// </summary>
        private void OnGetApWallStatuResult(ResultData<ApWallStatu> obj)
        {
            if (obj != null && obj.IsSuccess)
            {
                IsApWallOpenBack = IsApWallOpen = obj.Data.state;
                NLogHelper.LogDebug("获取AP隔离状态成功");
            }
            else
            {
                IsApWallOpenBack = IsApWallOpen = false;
                NLogHelper.LogDebug("获取AP隔离状态失败");
            }

            DecrementLoadingCount();
        }

        /// <summary>
        /// On success the reported enable flag becomes both the live and the baseline value. On a
        /// null or failed result the AP is shown as off.
        /// </summary>
        private void OnGetApStatuResult(ResultData<APStatu> info)
        {
            if (info != null && info.IsSuccess)
            {
                IsAPOpenBack = IsAPOpen = info.Data.enable;
                NLogHelper.LogDebug("获取AP状态成功:" + IsAPOpen.ToString());
            }
            else
            {
                IsAPOpenBack = IsAPOpen = false;
                NLogHelper.LogDebug("获取AP状态失败");
            }

            DecrementLoadingCount();
        }

        private void OnGetApInfoResult(ResultData<WifiApDescription> info)
        {
            if (info != null && info.IsSuccess)
            {
                // _isSettingPassword stays true only while the name, password, suffix and channel
                // are copied from the device, and is cleared once they are set.
                _isSettingPassword = true;
                _apInfo = info.Data;
                NameBack = Name = _apInfo.AliasName;
                PassWordBack = PassWord = _apInfo.Password;
                // The suffix is kept for SetAPInfo, which sends it unchanged with every account
                // request.
                _suffix = _apInfo.Suffix;

                // In deferred mode the channel id and outcome are stored in fields, and
                // TryApplyDeferredApChannel handles the binding. Otherwise the channel is chosen
                // at once.
                if (_useDeferredApChannelBinding)
                {
                    _deferredApChannelId = info.Data.ChannelId;
                    _deferredApChannelApInfoSuccess = true;
                    _deferredApChannelApInfoReceived = true;
                    TryApplyDeferredApChannel();
                }
                else
                {
                    // Picks the entry whose Mvalue equals the reported id, or else the first
                    // entry. Example: id 6 selects channel 6, while id 12 matches nothing in
                    // GetChannelList and falls back to the first entry, value 13.
                    MemberValue? channelInfo = ChannelList?.FirstOrDefault(x => x.Mvalue == info.Data.ChannelId) ?? ChannelList?.FirstOrDefault();
                    Channel = ChannelBack = channelInfo;
                }

                NLogHelper.LogDebug("获取AP信息成功");

                _isSettingPassword = false;
            }
            else
            {
                // Only the live flag is cleared here, and IsAPOpenBack keeps its earlier value.
                IsAPOpen = false;
                // 获取AP信息解析失败
                NLogHelper.LogDebug("获取AP信息解析失败");

                // The reply is still marked as received but unsuccessful, so
                // TryApplyDeferredApChannel learns that no usable channel id arrived.
                if (_useDeferredApChannelBinding)
                {
                    _deferredApChannelApInfoReceived = true;
                    _deferredApChannelApInfoSuccess = false;
                    TryApplyDeferredApChannel();
                }
            }

            DecrementLoadingCount();
        }

        #region 设置AP开关

        /// <summary>
        /// Each read of this property builds a new command whose can-execute check always returns
        /// true.
        /// </summary>
        public ICommand APStatuOper => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnAPStatuOper, (arg) =>
        {
            return true;
        });

        private async void OnAPStatuOper(object obj)
        {

            if (DeviceModel != null)
            {
                // Both requests are sent only from the confirm callback. Cancel inverts IsAPOpen
                // again so the toggle shows the unchanged state.
                if (IsSpecificConnection(1))
                {
                    ShowDialogWindow(DialogType.Tips, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"), ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"), async () =>
                    {

                        NLogHelper.LogDebug("用户确认更改Wi-Fi");
                        // The Station-AP mode request is awaited until its callback fires before
                        // the AP enable request goes out, so the two never overlap.
                        await SetWifiApStatusAsync();
                        await SetApStatusAsync();

                    }, () =>
                    {
                        NLogHelper.LogDebug("用户取消更改Wi-Fi");
                        IsAPOpen = !IsAPOpen;

                    });
                }
                else
                {
                    
                    await SetWifiApStatusAsync();
                    await SetApStatusAsync();
                }

            }
            else
            {
                NLogHelper.LogDebug("未选中设备，无法设置AP开关");
            }

        }
        /// <summary>
        /// This does nothing unless the device configuration enables WiFiApSwitch. With isAp true
        /// it clears IsWifiOpen and sends state 0; with false it clears IsAPOpen and sends state 1.
        /// The task completes when the callback fires, whatever its IsSuccess value.
        /// </summary>
        private async Task SetWifiApStatusAsync(bool isAp = true)
        {
            var baseDeviceModelb = NetWorkService.Instance.DeviceModel;
            if (baseDeviceModelb?.SFConfig?.ConfigInfo.Network.WiFiApSwitch != true)
                return;//未启用直接返回
            if (isAp)
            {
                IsWifiOpen = false;

            }
            else
            {
                IsAPOpen = false;
            }

           var tcs = new TaskCompletionSource();
           if (NetWorkService.Instance.DeviceModel == null)
               return;
           NetWorkService.Instance.SetWifiApState(new WiFiAPStationState
            {
                state = !isAp ? 1 : 0

            }, (data) =>
            {
                tcs.TrySetResult();
                NLogHelper.LogInfo($"用户设置Station-AP状态: {data.IsSuccess} ");
            });

           await tcs.Task;

            


        }

        /// <summary>
        /// Sends the current IsAPOpen value and completes only after OnSetAPStatuResult has handled
        /// the reply.
        /// </summary>
        private async Task SetApStatusAsync()
        {
           var tcs = new TaskCompletionSource();
           NetWorkService.Instance.SetApStatu(new APStatu { enable = this.IsAPOpen }, (result) =>
            {
                OnSetAPStatuResult(result);
              tcs.TrySetResult();
            });
            await tcs.Task;
        }

        private void OnSetAPStatuResult(ResultData<APStatu> obj)
        {
            if (obj != null && obj.IsSuccess)
            {

                NLogHelper.LogDebug("设置AP开关成功:" + IsAPOpen.ToString());
                // Success makes the new state the baseline, then refreshes Apply.
                IsAPOpenBack = IsAPOpen;
                RefreshApApplyState();
            }
            else
            {
                NLogHelper.LogDebug("设置AP开关失败");
                // Failure inverts IsAPOpen back to the value it had before the toggle.
                IsAPOpen = !IsAPOpen;
                // A null result counts as code 0. When TryShowWifiSubBoardApplyFailed returns
                // true, its handling replaces the generic popups below.
                if (TryShowWifiSubBoardApplyFailed(obj?.Code ?? 0))
                    return;

                // Code -1004 selects the timeout text. Any other code selects the return-error
                // text.
                if (obj?.Code == -1004)
                {
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed, ResourceDictionaryManager.GetResource("Control_AP") + ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"), null, 3);
                }
                else
                {
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed, ResourceDictionaryManager.GetResource("Control_AP") + ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"), null, 3);
                }
            }


        }
        #endregion

        #region 设置AP隔离
        public ICommand ApWallStatuOper => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnApWallStatuOper, (arg) =>
        {
            return true;
        });

        /// <summary>
        /// Follows the same confirm-or-send flow as the AP toggle, but sends one request without
        /// awaiting it, and the reply goes to OnSetAPWallStatuResult.
        /// </summary>
        private void OnApWallStatuOper(object obj)
        {
            if (IsSpecificConnection(1))
            {
                ShowDialogWindow(DialogType.Tips, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"), ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"), () =>
                {
                    NLogHelper.LogDebug("用户确认更改AP隔离状态");
                    NetWorkService.Instance.SetApWallStatu(new ApWallStatu { state = IsApWallOpen }, OnSetAPWallStatuResult);

                }, () =>
                {
                    NLogHelper.LogDebug("用户取消更改AP隔离状态");
                    IsApWallOpen = !IsApWallOpen;
                });
            }
            else
            {
                NetWorkService.Instance.SetApWallStatu(new ApWallStatu { state = IsApWallOpen }, OnSetAPWallStatuResult);
            }


        }
        private void OnSetAPWallStatuResult(ResultData<ApWallStatu> obj)
        {
            if (obj != null && obj.IsSuccess)
            {

                NLogHelper.LogDebug("设置AP隔离状态成功:" + IsApWallOpen.ToString());
                // Unlike the AP toggle, success here does not refresh the Apply button.
                IsApWallOpenBack = IsApWallOpen;
            }
            else
            {
                NLogHelper.LogDebug("设置AP隔离状态失败");
                IsApWallOpen = !IsApWallOpen;
                if (TryShowWifiSubBoardApplyFailed(obj?.Code ?? 0))
                    return;

                if (obj?.Code == -1004)
                {
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed, ResourceDictionaryManager.GetResource("Control_AP") + ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"), null, 3);
                }
                else
                {
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed, ResourceDictionaryManager.GetResource("Control_AP") + ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"), null, 3);
                }
            }
        }


        #endregion


        #region 设置AP信息与AP功率
        public ICommand Apply => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnApply, (arg) =>
        {
            return true;
        });
        /// <summary>
        /// Channels are compared by Mvalue through Nullable.Equals, so two null channels count as
        /// equal, while a null and a set channel differ.
        /// </summary>
        private Boolean HasApAccountChanges() =>
            Name != NameBack ||
            PassWord != PassWordBack ||
            !Nullable.Equals(Channel?.Mvalue, ChannelBack?.Mvalue);

        /// <summary>
        /// If either power mode is missing, there is no power change, so a failed or unmatched
        /// power read cannot enable Apply by itself.
        /// </summary>
        private Boolean HasApPowerChanges() =>
            ApPowerMode != null &&
            ApPowerModeBack != null &&
            ApPowerMode.Mvalue != ApPowerModeBack.Mvalue;

        /// <summary>
        /// Apply is enabled only when nothing is loading or submitting and at least one account or
        /// power field differs from its baseline.
        /// </summary>
        private void RefreshApApplyState() =>
            IsAPBtnEnabled = !IsAPLoading && !IsAPBtnRotating && (HasApAccountChanges() || HasApPowerChanges());

        /// <summary>
        /// Runs the update inline when already on the UI thread, or otherwise posts it to the UI
        /// dispatcher.
        /// </summary>
        private static void UpdateApUi(Action update)
        {
            if (UiDispatcherProvider.IsOnUiThread())
            {
                update();
                return;
            }

            UiDispatcherProvider.Post(update);
        }


        public void OnApply(object obj)
        {
            // Returns early with no device, while loading, or while a submit is still running.
            if (DeviceModel == null || IsAPLoading || IsAPBtnRotating)
                return;

            var hasAccountChanges = HasApAccountChanges();
            var hasPowerChanges = HasApPowerChanges();
            // With nothing to send, the refresh just disables the button.
            if (!hasAccountChanges && !hasPowerChanges)
            {
                RefreshApApplyState();
                return;
            }

            if (hasAccountChanges)
            {
                if (string.IsNullOrWhiteSpace(Name.Trim()))
                {
                    NLogHelper.LogError("AP名称校验失败");
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed,
                        ResourceDictionaryManager.GetResource("Common_RenameEmpty"), null, 3);
                    return;
                }
                // Allows letters, digits, combining marks, spaces and ~!@#$^&-_+=. only, and the
                // one-second timeout bounds matching. Example: 'Hall 2' passes, but 'Hall/2'
                // fails.
                Regex NameRegex = new Regex("^[\\p{L}\\p{N}\\p{M} ~!@#\\$^&\\-_+=.]+$", RegexOptions.None, TimeSpan.FromMilliseconds(1000));
                if (!NameRegex.IsTryMatch(Name.Trim()))
                {
                    NLogHelper.LogError("AP名称校验失败");
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed,
                        ResourceDictionaryManager.GetResource("CommonRenameFailed4"), null, 3);
                    return;
                }

                // The password rules apply only when the password itself changed, so a name-only
                // edit is never blocked by the stored password.
                if (PassWord != PassWordBack)
                {
                    // A readable list of the allowed symbols, inserted into the rule message
                    // below.
                    string normalCharactorList = "~ ! @ # $ % ^ & * - _ + =";
                    if (string.IsNullOrWhiteSpace(PassWord))
                    {
                        NLogHelper.LogError("AP密码长度校验失败");
                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed,
                            ResourceDictionaryManager.GetResource("ChangePwdNotNull"), null, 3);
                        return;
                    }
                    // The length is checked first, so a wrong length gets its own message before
                    // the character rules.
                    Regex reg8_24 = new Regex("^.{8,24}$", RegexOptions.None, TimeSpan.FromMilliseconds(1000));
                    if (!reg8_24.IsTryMatch(PassWord))
                    {
                        NLogHelper.LogError("AP密码长度校验失败");
                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed,
                         ResourceDictionaryManager.GetResource("ScreenCtl_APPWDLength"), null, 3);
                        return;
                    }
                    // Requires 8 to 24 characters, with at least one letter, one digit and one of
                    // ~!@#$%^&*-_+=, and nothing else. Example: 'abcd1234' fails for lack of a
                    // symbol, 'abcd123!' passes, and 'abcd 12!' fails on the space.
                    Regex regPW = new Regex("^(?=.*[A-Za-z])(?=.*\\d)(?=.*[~!@#$%^&*\\-_+=])[A-Za-z\\d~!@#$%^&*\\-_+=]{8,24}$"
                        , RegexOptions.None, TimeSpan.FromMilliseconds(1000));
                    if (!regPW.IsTryMatch(PassWord))
                    {
                        NLogHelper.LogError("AP密码数据校验失败");
                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed,
                         string.Format(ResourceDictionaryManager.GetResource("ScreenCtl_APPWDrule"), normalCharactorList), null, 3);
                        return;
                    }
                }
                // The trimmed name is written back first, so it is the value that gets sent.
                Name = Name.Trim();
                // NameRegex accepts names made only of its symbols, such as '~!@'. This rejects
                // them and resets Name to the device's name.
                if (RegexHelper.IsTryMatch(Name, @"^[\p{P}\p{S}]+$"))
                {
                    Name = DeviceModel.Name;
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed, ResourceDictionaryManager.GetResource("PureSymbolsNotAllowed"), null, 3);
                    return;
                }
            }

            // The device is captured before any dialog, so a device switch during the prompts can
            // be detected below.
            var target = DeviceModel;
            if (hasPowerChanges)
            {
                // Only the confirm callback sets confirmed, and it is read right after
                // ShowDialogWindow returns. The submit continues only if that callback has already
                // run.
                var confirmed = false;
                ShowDialogWindow(DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                    ResourceDictionaryManager.GetResource("APPowerSwitchWarningTips"), () => { confirmed = true; });
                if (!confirmed)
                    return;
            }

            // The connection warning is shown only for account changes, so a power-only change
            // shows just the power warning.
            if (hasAccountChanges && IsSpecificConnection(1))
            {
                var confirmed = false;
                ShowDialogWindow(DialogType.Tips, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                    ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"), () => { confirmed = true; });
                if (!confirmed)
                    return;
            }

            // 终端会在确认提示期间被用户退出，重新取层级找不到时应放弃本次下发。
            if (!ReferenceEquals(target, DeviceModel))
                return;

            SetAPInfo(hasAccountChanges, hasPowerChanges);
        }


        private void SetAPInfo(Boolean setAccount, Boolean setPower)
        {
            // This repeats OnApply's guard against an empty request or a submit that is already
            // running.
            if (!setAccount && !setPower || IsAPBtnRotating)
                return;

            var target = DeviceModel;
            var service = NetWorkService.Instance;
            var device = service.DeviceModel;
            if (target == null || device == null)
                return;

            // These copies hold only Mvalue and are taken before sending, so later selection
            // changes don't reach the requests. A null channel sends ChannelId 0.
            var account = Channel != null ? new MemberValue { Mvalue = Channel.Mvalue } : null;
            var power = ApPowerMode != null ? new MemberValue { Mvalue = ApPowerMode.Mvalue } : null;

            var accountRequest = new WifiApDescription(Name, PassWord)
            {
                ChannelId = account?.Mvalue ?? 0,
                Suffix = _suffix
            };
            // Setting this first disables Apply, and makes OnApply and SetAPInfo ignore clicks
            // until the submit ends.
            IsAPBtnRotating = true;
            RefreshApApplyState();

            try
            {
                if (setPower && power != null)
                {
                    // Power is sent first and the account request only from inside its callback,
                    // so the two requests never overlap. A failed power change ends the submit
                    // without sending the account.
                    service.SetApPowerInfo(new ApPowerInfo(power.Mvalue), powerResult =>
                    {
                        if (powerResult == null || !powerResult.IsSuccess)
                        {
                            // A null or failed power result is reported with the account flag
                            // false, because the account was never sent.
                            OnSetApCompleted(powerResult, target, false, setPower);
                        }
                        else if (setAccount)
                        {
                            service.SetWifiApAccount(accountRequest, result => OnSetApCompleted(result, target, true, setPower));
                        }
                        else
                        {
                            // On power-only success this shows the completion popup, makes the new
                            // power mode the baseline and stops the rotation, all on the UI
                            // thread.
                            UpdateApUi(() =>
                            {
                                Interaction.ShowPopupWindow(Resources.ControlCompletedNotification, false);
                                ApPowerModeBack = ApPowerMode;
                                IsAPBtnRotating = false;
                                RefreshApApplyState();
                            });
                        }
                    });
                }
                else
                {
                    service.SetWifiApAccount(accountRequest, result => OnSetApCompleted(result, target, true, setPower));
                }
            }
            catch (Exception exception)
            {
                // Only the exception type is logged. Code -1002 then ends the submit through the
                // normal completion path with the original flags.
                NLogHelper.LogError("AP配置提交异常: " + exception.GetType().Name);
                OnSetApCompleted(ResultData<object>.Error(-1002), target, setAccount, setPower);
            }
        }
        #endregion

        /// <summary>
        /// 获取channel类型list
        /// </summary>
        /// <returns></returns>
        public ObservableCollection<MemberValue> GetChannelList()
        {
            // The first entry shows the ScreenCtl_APauto text with value 13, and the rest are
            // channels 1 to 11. OnGetApInfoResult falls back to that first entry.
            return new ObservableCollection<MemberValue> {
                new MemberValue{ Member = ResourceDictionaryManager.GetResource("ScreenCtl_APauto"), Svalue = "13", Mvalue = 13},
                new MemberValue{ Member = "1", Svalue = "1", Mvalue = 1},
                new MemberValue{ Member = "2", Svalue = "2", Mvalue = 2},
                new MemberValue{ Member = "3", Svalue = "3", Mvalue = 3},
                new MemberValue{ Member = "4", Svalue = "4", Mvalue = 4},
                new MemberValue{ Member = "5", Svalue = "5", Mvalue = 5},
                new MemberValue{ Member = "6", Svalue = "6", Mvalue = 6},
                new MemberValue{ Member = "7", Svalue = "7", Mvalue = 7},
                new MemberValue{ Member = "8", Svalue = "8", Mvalue = 8},
                new MemberValue{ Member = "9", Svalue = "9", Mvalue = 9},
                new MemberValue{ Member = "10", Svalue = "10", Mvalue = 10},
                new MemberValue{ Member = "11", Svalue = "11", Mvalue = 11},
            };
        }

        /// <summary>
        /// 获取AP功率类型list
        /// </summary>
        /// <returns></returns>
        public ObservableCollection<MemberValue> GetApPowerModeType()
        {
            // Two power modes, with values 0 and 1 and no Svalue. Value 0 is the fallback when the
            // power read fails.
            return new ObservableCollection<MemberValue> {
                new MemberValue{ Member = ResourceDictionaryManager.GetResource("ScreenCtl_APgeneral"), Mvalue = 0},
                new MemberValue{ Member = ResourceDictionaryManager.GetResource("ScreenCtl_APJIS"), Mvalue = 1}
            };
        }
    }

}
