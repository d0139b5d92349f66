/*
 * Loads, edits and saves the device's list of network-detection targets, and fills in a few
 * related helpers. LoadNetworkDetectInfo asks NetWorkService for the list, and GetNDValue turns
 * the reply into NetworkDetectInfo rows on the UI thread. GetNDValue also keeps a deep-cloned
 * snapshot in NetworkDetectInfoListBack. CheckBtnEnable compares the edited rows with that
 * snapshot to decide whether Apply and Add can be clicked. SetNetDetectionInfo drops blank rows,
 * sends the rest as NetworkConfig entries and, on success, makes the current rows the new
 * snapshot. The other helpers show a confirmation dialog, test the device's connection type and
 * handle a WiFi list reply.
 */
using Brireria.Core.Device.Control.NetWork.model;
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    public partial class NetworkControlVM : AbsSettingControlViewModel
    {
        /// <summary>
        /// Holds a member name together with an integer value and a string value.
        /// </summary>
        public class MemberValue
        {
            private string _member;
            public string Member
            {
                get => _member;
                set => _member = value;
            }

            private int _mvalue;
            public int Mvalue
            {
                get => _mvalue;
                set => _mvalue = value;
            }

            private string _sValue;
            public string Svalue
            {
                get => _sValue;
                set => _sValue = value;
            }
        }
        /// <summary>
        /// Static, so one value is shared by every NetworkControlVM instance; it starts at 5.
        /// </summary>
        private static int _timersyscle = 5;
        /// <summary>
        /// Puts the view into a loading state before the asynchronous request; the callback clears
        /// that state and then either fills the rows or sets an error message.
        /// </summary>
        private void LoadNetworkDetectInfo()
        {
            IsDetectionBtnRotating = false;
            IsDetectionError = false;
            IsDetectionLoading = true;
            NetWorkService.Instance.GetNetDetectionInfo(result =>
            {
                IsDetectionLoading = false;
                // The property pattern also sends a null result to the failure branch, which is
                // why the else branch reads Code with ?.
                if (result is { IsSuccess: true })
                {
                    IsDetectionError = false;
                    // Apply starts disabled because a fresh load has nothing to save; GetNDValue
                    // then recomputes it through CheckBtnEnable.
                    IsDetectionBtnEnabled = false;
                    NLogHelper.LogDebug("获取网络检测成功");
                    if (result.Data is { } networkDetection)
                    {
                        GetNDValue(networkDetection);
                    }
                }
                else
                {
                    IsDetectionError = true;
                    NLogHelper.LogDebug("获取网络检测失败");
                    // Code -1004 selects the no-response text; any other failure, including a null
                    // result, gets the response-error text.
                    if (result?.Code == -1004)
                    {
                        DetectionErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetNoResponse");
                    }
                    else
                    {
                        DetectionErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetResponseError");
                    }
                }
            });
        }
        /// <summary>
        /// Dispatcher.Invoke runs the rebuild synchronously on the UI thread, so the snapshot and
        /// button checks after it see the finished list.
        /// </summary>
        void GetNDValue(NetworkDetection nd)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (NetworkDetectInfoList == null)
                {
                    NetworkDetectInfoList = new ObservableCollection<NetworkDetectInfo>();
                }
                // Clearing first makes each reload replace the rows instead of appending to them.
                NetworkDetectInfoList?.Clear();
                foreach (var n in nd.networkConfigs)
                {
                    // Index is read before Add, so rows are numbered from 1: the first gets 1 and
                    // the second gets 2. Each load gives every row a new UUID.
                    NetworkDetectInfoList.Add(new NetworkDetectInfo
                    {
                        Address = n.address,
                        Enable = n.enable,
                        Type = n.type,
                        IsDelete = false,
                        IsEdit = false,
                        IsURLEdit = false,
                        UUID = Guid.NewGuid(),
                        Index = NetworkDetectInfoList.Count + 1
                    });

                }
                // Only type 0 rows become deletable and editable. Type 2 rows show the localized
                // cloud-platform text instead of their device address. Other types are left
                // unchanged.
                foreach (var n in NetworkDetectInfoList)
                {
                    if (n.Type == 0)
                    {
                        n.IsDelete = true;
                        n.IsEdit = true;
                    }
                    else if (n.Type == 2)
                    {
                        n.Address = ResourceDictionaryManager.GetResource("CloudPlatform");
                    }
                }
                NewRowIndex = -1;
            });
            // Deep clones keep the snapshot from following later edits to the rows, so
            // CheckUsingBtnEnable can detect changes.
            NetworkDetectInfoListBack = new ObservableCollection<NetworkDetectInfo>(NetworkDetectInfoList.Select(item => item.DeepClone()).ToList());
            CheckBtnEnable();
        }


        /// <summary>
        /// Sets the button to its busy state, prunes and converts the rows, and sends them. Only a
        /// successful reply moves the comparison baseline.
        /// </summary>
        private void SetNetDetectionInfo()
        {
            IsDetectionBtnRotating = true;
            IsDetectionBtnEnabled = false;
            NetworkDetection networkDetection = new NetworkDetection();
            // The copy holds the same row objects. Iterating it lets Remove change
            // NetworkDetectInfoList without breaking the enumeration.
            ObservableCollection<NetworkDetectInfo> clonelist = new ObservableCollection<NetworkDetectInfo>();
            foreach (var item in NetworkDetectInfoList)
            {
                clonelist.Add(item);
            }
            foreach (var clone in clonelist)
            {
                // Whitespace-only addresses are dropped here, although the button checks only
                // reject null or empty ones.
                if (string.IsNullOrWhiteSpace(clone.Address))
                {
                    NetworkDetectInfoList.Remove(clone);
                    // Add is enabled directly each time a blank row is dropped.
                    IsNDAddEnable = true;
                }
            }
            foreach (var n in NetworkDetectInfoList)
            {
                networkDetection.networkConfigs.Add(new NetworkConfig
                {
                    address = n.Address,
                    enable = n.Enable,
                    type = n.Type
                });
            }
            // 遍历networkConfigs，将云平台的地址设置为空
            foreach (var config in networkDetection.networkConfigs)
            {
                if (config.type == 2) // type为2时表示云平台
                {
                    // Only the outgoing NetworkConfig copies are blanked, so the rows keep the
                    // localized cloud text they display.
                    config.address = "";
                }
            }
            NetWorkService.Instance.SetNetDetectionInfo(networkDetection, async result =>
            {
                IsDetectionBtnRotating = false;
                if (result is { IsSuccess: true })
                {
                    // The saved rows become the new baseline, so Apply stays disabled until the
                    // next edit.
                    NetworkDetectInfoListBack = new ObservableCollection<NetworkDetectInfo>(NetworkDetectInfoList.Select(item => item.DeepClone()).ToList());
                    NLogHelper.LogDebug("设置网络检测成功");
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Success,
                                    ResourceDictionaryManager.GetResource("ScreenCtl_Detection") + ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"));
                }
                else
                {
                    // On failure the snapshot is kept, so the unsaved difference remains and Apply
                    // is enabled again for a retry.
                    IsDetectionBtnEnabled = true;
                    NLogHelper.LogDebug("设置网络检测失败");
                    if (result?.Code == -1004)
                    {
                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failure,
                                ResourceDictionaryManager.GetResource("ScreenCtl_Detection") +
                                ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"));
                    }
                    else
                    {
                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failure,
                                ResourceDictionaryManager.GetResource("ScreenCtl_Detection") +
                                ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"));
                    }
                }
            });
        }
        /// <summary>
        /// 检查各按钮是否可操作
        /// </summary>
        public void CheckBtnEnable()
        {
            // The two checks are independent, so their order does not matter.
            CheckUsingBtnEnable();
            CheckAddBtnEnable();
        }
        /// <summary>
        /// 检查应用按钮是否可点
        /// </summary>
        private void CheckUsingBtnEnable()
        {
            // Any row with a validation error, an empty address or a URL still in edit mode blocks
            // Apply.
            var error = NetworkDetectInfoList.Any(item => item.ValidError || string.IsNullOrEmpty(item.Address) || item.IsURLEdit);
            // Rows are compared by position on address and enable. For example, rows [A on, B]
            // against a snapshot [A off, B] give false for the first pair, so diff is true. A
            // differing count also counts as a change, which covers what Zip cuts off at the
            // shorter list. The snapshot must already be set, as GetNDValue does.
            var diff = NetworkDetectInfoList.Count != NetworkDetectInfoListBack.Count || NetworkDetectInfoList.Zip(NetworkDetectInfoListBack, (a, b) => a.EqualsByAddressAndEnable(b)).Any(diff => !diff);
            IsDetectionBtnEnabled = !error && diff;
            NLogHelper.LogDebug($"更新网络检测应用可用性：{IsDetectionBtnEnabled}");
        }

        /// <summary>
        /// 检查新增按钮是否可点
        /// </summary>
        private void CheckAddBtnEnable()
        {
            var error = NetworkDetectInfoList.Any(item => item.ValidError || string.IsNullOrEmpty(item.Address) || item.IsURLEdit);
            // Only type 0 rows count toward the limit. With three of them Add is disabled,
            // whatever the other types are.
            bool type0Count = NetworkDetectInfoList.Where(x => x.Type == 0).ToList().Count < 3;
            IsNDAddEnable = type0Count && !error;
            NLogHelper.LogDebug($"更新网络检测添加可用性：{IsNDAddEnable}");
        }

        /// <summary>
        /// 显示二次确认弹窗
        /// </summary>
        /// <param name="dialogType">弹窗类型</param>
        /// <param name="content">自定义内容</param>
        /// <param name="contentTip">自定义二级提示</param>
        /// <param name="confirmCallback">确认回调</param>
        /// <param name="cancelCallback">取消回调</param>
        private void ShowDialogWindow(DialogType dialogType, string content = "", string contentTip = "", Action confirmCallback = null, Action cancelCallback = null)
        {
            // Shows nothing if the window's DataContext is not a DialogBoxViewModel. Otherwise
            // ShowDialog blocks until the dialog closes.
            var dialogWindow = new DialogWindow(true);
            if (dialogWindow.DataContext is DialogBoxViewModel viewModel)
            {
                viewModel.SetDialogType(dialogType);
                // An empty content or tip falls back to the common warning texts.
                if (string.IsNullOrEmpty(content))
                {
                    content = ResourceDictionaryManager.GetResource("ScreenCtl_CommonWarning");
                }
                if (string.IsNullOrEmpty(contentTip))
                {
                    contentTip = ResourceDictionaryManager.GetResource("ScreenCtl_CommonWarningmsg");
                }
                viewModel.Content = content;
                viewModel.ContentTip = contentTip;
                viewModel.TipsVisibility = Visibility.Visible;
                viewModel.CancelCallback = cancelCallback;
                viewModel.ConfirmCallback = confirmCallback;
                dialogWindow.ShowDialog();
            }
        }

        /// <param name="connectionType">连接方式  0-有线，1-AP，2-WIFI</param>
        private bool IsSpecificConnection(int connectionType)
        {
            bool ret = false;
            if (DeviceModel is TreeDeviceItemModel d)
            {
                switch (connectionType)
                {
                    case 0:  //有线
                        if (d.DeviceModel.IpBeans != null)
                        {
                            // If IpBeans has no entry for the current address, Find returns null,
                            // the comparison fails and ret stays false.
                            if (d.DeviceModel.IpBeans.Find(x => x.ip == DeviceModel.IpAddress)?.type == DeviceConnectType.Ethernet)
                            {
                                NLogHelper.LogDebug($"二次确认-有线-匹配成功");
                                ret = true;
                            }
                        }
                        else
                        {
                            NLogHelper.LogWarn($"二次确认-有线-设备回包IpBeans为空");
                            // Without IpBeans, wired is assumed only when the address equals
                            // lastIP.
                            if (DeviceModel.IpAddress == lastIP)
                            {
                                ret = true;
                            }
                        }
                        break;
                    case 1:  //AP
                        if (d.DeviceModel.IpBeans != null)
                        {
                            if (d.DeviceModel.IpBeans.Find(x => x.ip == DeviceModel.IpAddress)?.type == DeviceConnectType.AP)
                            {
                                NLogHelper.LogDebug($"二次确认-AP-匹配成功");
                                ret = true;
                            }
                        }
                        else
                        {
                            NLogHelper.LogWarn($"二次确认-AP-设备回包IpBeans为空");
                            //IP非本地连接的IP 并且ip存在于192.168.41 || 192.168.42
                            if (DeviceModel.IpAddress != lastIP && (DeviceModel.IpAddress.IndexOf("192.168.41") > -1 || DeviceModel.IpAddress.IndexOf("192.168.42") > -1))
                            {
                                ret = true;
                            }
                        }
                        break;
                    case 2:   //WIFI
                        if (d.DeviceModel.IpBeans != null)
                        {
                            if (d.DeviceModel.IpBeans.Find(x => x.ip == DeviceModel.IpAddress)?.type == DeviceConnectType.WIFI)
                            {
                                NLogHelper.LogDebug($"二次确认-WIFI-匹配成功");
                                ret = true;
                            }
                        }
                        else
                        {
                            NLogHelper.LogWarn($"二次确认-WIFI-设备回包IpBeans为空");
                            //IP非本地连接的IP 并且ip不存在于192.168.41 && 192.168.42
                            if (DeviceModel.IpAddress != lastIP && (DeviceModel.IpAddress.IndexOf("192.168.41") == -1 && DeviceModel.IpAddress.IndexOf("192.168.42") == -1))
                            {
                                ret = true;
                            }
                        }
                        break;
                    default:
                        ret = false;
                        break;
                }
            }
            NLogHelper.LogDebug($"当前连接类型：{connectionType}，是否二次确认：{ret}");
            return ret;
        }

        /// <summary>
        /// A null or unsuccessful result is only logged. On success, Data and its WifiList are read
        /// without null checks.
        /// </summary>
        private void HandleWifiListResult(ResultData<WifiDescriptionList> result)
        {
            if (result != null && result.IsSuccess)
            {
                UpdateWiFiList(result.Data.WifiList);
                NLogHelper.LogDebug("获取WIFI列表成功:"  + result.Data.WifiList.Count);
            }
            else
            {
                NLogHelper.LogDebug("获取WIFI列表失败");
            }
        }
    }
}
