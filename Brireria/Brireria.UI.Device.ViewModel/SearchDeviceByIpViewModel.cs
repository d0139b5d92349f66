/*
 * Drives a dialog that searches for devices at one IP address or across a range of last-octet
 * values within a single subnet, then returns the IPs the user ticks. The search command validates
 * the input and starts a background thread, which calls SearchDevices to restart the device
 * service's search. Each result the service reports is marshalled to the UI dispatcher, filtered
 * against the requested address or range, de-duplicated by serial number and appended to
 * Devicelist. The confirm command closes the dialog once and hands the selected IPs to
 * ConfirmAction. A tri-state select-all flag is recomputed whenever the list's contents change.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.UI.Device.Models;
using brireria.Core.Device.Discovery;
using brireria.Core.Device.Model.Device;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace Brireria.UI.Device.ViewModel
{
    public class SearchDeviceByIpViewModel : ViewModelBase
    {
        private string _ip;
        /// <summary>
        /// 单IP，或IP区域的起始IP
        /// </summary>
        public string IP
        {
            get { return _ip; }
            set
            {
                this.SetProperty(ref _ip, value);
                // IsEmptyIp is computed from IP and has no setter of its own, so its change has to
                // be announced here for bindings to refresh.
                RaisePropertyChanged("IsEmptyIp");
            }
        }

        private bool _isIPType;
        public bool IsIPType
        {
            get { return _isIPType; }
            set
            {
                this.SetProperty(ref _isIPType, value);
            }
        }
        /// <summary>
        /// Range mode is the default. The search path in this class chooses its mode only from
        /// IsIPType and never reads this flag.
        /// </summary>
        private bool _isIPScopeType = true;
        public bool IsIPScopeType
        {
            get { return _isIPScopeType; }
            set
            {
                this.SetProperty(ref _isIPScopeType, value);
            }
        }
        private string _endIP;
        public string EndIP
        {
            get { return _endIP; }
            set
            {
                this.SetProperty(ref _endIP, value);
            }
        }

        /// <summary>
        /// Rows are only ever appended during a search and are never cleared in this class, so
        /// results from earlier searches in the same dialog stay in the list.
        /// </summary>
        ObservableCollection<AppointIpDeviceModel> _devicelist = new ObservableCollection<AppointIpDeviceModel>();
        public ObservableCollection<AppointIpDeviceModel> Devicelist
        {
            get { return _devicelist; }
            set { this.SetProperty(ref _devicelist, value); }
        }
        private AppointIpDeviceModel _deviceByIp;
        public AppointIpDeviceModel DeviceByIp
        {
            get { return _deviceByIp; }
            set { this.SetProperty(ref _deviceByIp, value); }
        }

        private bool _isEnableOKBtn;
        public bool IsEnableOKBtn
        {
            get { return _isEnableOKBtn; }
            set { this.SetProperty(ref _isEnableOKBtn, value); }
        }

        private bool _isSearchBtnClick;
        public bool IsSearchBtnClick
        {
            get { return _isSearchBtnClick; }
            set { SetProperty(ref _isSearchBtnClick, value); }
        }

        private bool _isShowLoadingPic;
        /// <summary>
        /// 是否显示搜索的Loading
        /// </summary>
        public bool IsShowLoadingPic
        {
            get { return _isShowLoadingPic; }
            set { SetProperty(ref _isShowLoadingPic, value); }
        }

        public bool IsEmptyIp
        {
            // Treats null, the empty string and the literal "..." as no input.
            get { return string.IsNullOrEmpty(IP) || IP == "..."; }
        }

        private bool _isValidScopeIP;
        public bool IsValidScopeIP
        {
            get { return _isValidScopeIP; }
            set { SetProperty(ref _isValidScopeIP, value); }
        }

        private bool _isValidScopeRangeIP;
        public bool IsValidScopeRangeIP
        {
            get { return _isValidScopeRangeIP; }
            set { SetProperty(ref _isValidScopeRangeIP, value); }
        }

        public ICommand SearchConfirmCmd { get; set; }
        public ICommand ConfirmCmd { get; set; }


        //关闭窗口
        public Action CloseAction { get; set; }

        /// <summary>
        /// 确定按钮
        /// </summary>
        public Action<List<string>> ConfirmAction { get; set; }

        /// <summary>
        /// 防止CloseAction委托执行两次窗口会重新打开
        /// </summary>
        public void InvokeCloseActionOnce()
        {
            Action action = CloseAction;
            CloseAction = null;//防止CloseAction委托执行两次窗口会重新打开
            action?.Invoke();
        }

        /// <summary>
        /// Both commands report themselves as always executable; input validity is checked only
        /// when the search runs.
        /// </summary>
        public SearchDeviceByIpViewModel()
        {
            SearchConfirmCmd = new DelegateCommand<object>(OnSearchConfirm, arg => true);
            ConfirmCmd = new DelegateCommand<object>(OnConfirm, arg => true);
            IsShowLoadingPic = false; // 不显示扫描loading
            // This subscription is the only thing that keeps IsSelectedAll up to date with the
            // list.
            Devicelist.CollectionChanged += Devicelist_CollectionChanged;
        }

        private void OnConfirm(object obj)
        {
            // The dialog is closed before the selection is read. Devicelist itself is unaffected,
            // so the collected IPs are still complete.
            InvokeCloseActionOnce();
            List<string> ips = new List<string>();
            foreach (var device in Devicelist)
            {
                if (device.IsSelected)
                {
                    ips.Add(device.IpAddress);
                }
            }
            ConfirmAction?.Invoke(ips);
            // The command parameter is optional; when it is not a Window, nothing is closed here.
            var window = obj as Window;
            window?.Close();
        }

        

        /// <summary>
        /// Turns the loading indicator on right away. The worker thread then validates and starts
        /// the search, keeps the indicator up for about four seconds, and finally logs, hides it
        /// and reports tracking. Validation failures return early but still pass through the
        /// finally block.
        /// </summary>
        private void OnSearchConfirm(object obj)
        {
            IsShowLoadingPic = true;
            NLogHelper.LogDebug(LogModuleType.Error, "[UI DIALOG] IpSearch start: SearchDeviceByIpViewModel mode=" + (IsIPType ? "single" : "range"));
            Thread thread = new Thread(new ThreadStart(() =>
             {
                 try
                 {
                     if (IsIPType)
                     {
                         if (!SearchIP())
                         {
                             IsShowLoadingPic = false;
                             return ;
                         }
                     }
                     else
                     {
                         if (!SearchIPs())
                         {
                             IsShowLoadingPic = false;
                             return ;
                         }
                     }

                     // Four one-second sleeps give the device service roughly four seconds to
                     // report results before the indicator is hidden; results arriving later are
                     // still added by the callback.
                     for (int i = 0; i < 4; i++)
                     {
                         Thread.Sleep(1000);
                     }

                     IsShowLoadingPic = false;
                     return ;
                 }
                 finally
                 {
                     NLogHelper.LogDebug(LogModuleType.Error, "[UI DIALOG] IpSearch end: SearchDeviceByIpViewModel");
                     IsShowLoadingPic = false;
                     // Tracking runs in the finally block, so it is reported even when validation
                     // failed and no search was started.
                     ReportSearchTracking();
                 }
             }));
            thread.Start();
        }

        private void ReportSearchTracking()
        {
            // Reads Devicelist on the UI dispatcher because rows are added there. If
            // Application.Current is null, nothing is reported.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                var operationType = IsIPType ? SearchOperationType.SerialSearch : SearchOperationType.IPScopeSearch;
                // Joins the non-empty serial numbers with commas, e.g. devices with Sn "A1", ""
                // and "B2" give "A1,B2". The properties are built lazily through the lambda.
                string snList = string.Join(",", Devicelist.Select(d => d.Sn).Where(s => !string.IsNullOrEmpty(s)));
                Base.TrackingPoint.TrackingPointManager.Instance.TryTrackSearch(operationType, () =>
                    TrackingPointBuilder.BuildSearchProperties(
                        operationType,
                        Devicelist.Count > 0,
                        snList));
            });
        }

        private bool SearchIP()
        {
            // A single-IP search uses the same address as both the start and the end of the range.
            if (string.IsNullOrWhiteSpace(IP) || !ValidHelper.IsValidIPParam(IP))
            {
                return false;
            }
            SearchDevices(IP, IP);
            return true;
        }

        private static readonly char[] separator = new char[] { '.' };

        private bool SearchIPs()
        {
            // Both ends are required for a range search.
            if (string.IsNullOrWhiteSpace(IP) || string.IsNullOrWhiteSpace(EndIP))
            {
                return false;
            }

            if (!ValidHelper.IsValidIPParam(IP) || !ValidHelper.IsValidIPParam(EndIP))
            {
                return false;
            }

            var startParts = IP.Split(separator);
            var endParts = EndIP.Split(separator);
            if (!(startParts[0] == endParts[0] && startParts[1] == endParts[1] && startParts[2] == endParts[2]))
            {
                return false;
            }
            // A start of .60 with an end of .50 is rejected. Equal values such as .10 to .10 pass,
            // and the callback then treats the search as a single IP because both strings are
            // identical.
            if (Convert.ToInt32(startParts[3]) > Convert.ToInt32(endParts[3]))
            {
                return false;
            }
            SearchDevices(IP, EndIP);
            return true;
        }

        /// <summary>
        /// 搜索设备
        /// </summary>
        /// <param name="startIp"></param>
        /// <param name="endIp"></param>
        private void SearchDevices(string startIp, string endIp)
        {
            // Any running search is stopped first, so only one search's callback is feeding the
            // list at a time.
            DeviceListService.StopSearchDevices();
            DeviceListService.StartSearchByIps(startIp, endIp, res =>
            {
                // The callback may arrive off the UI thread. Invoke runs the list update on the
                // dispatcher and blocks the caller until it finishes.
                Application.Current.Dispatcher.Invoke(
                    () =>
                    {
                        // A serial number already in the list is skipped, so the same device
                        // reported again or from another IP does not add a second row.
                        if (!Devicelist.Any(x => x.Sn == res.Sn))
                        {
                            // Single-IP mode keeps only a result whose address string equals the
                            // requested one exactly.
                            if (startIp == endIp)
                            {
                                if (res.IpAddress == startIp)
                                {
                                    NLogHelper.LogDebug($"指定搜索{startIp}到设备{res.Sn}");
                                    Devicelist.Add(
                                        new AppointIpDeviceModel(
                                            res.Sn,
                                            Devicelist.Count + 1,
                                            res.AliasName,
                                            res.ProductName,
                                            res.IpAddress));
                                    IsEnableOKBtn = true;
                                }
                                else
                                {
                                    NLogHelper.LogDebug($"指定搜索{startIp}到设备{res.Sn}，IP不匹配：{res.IpAddress}");
                                }
                            }
                            else if (res.IpAddress != null)
                            {
                                var resIpPrefix = res.IpAddress.Substring(0, res.IpAddress.LastIndexOf("."));
                                var startIpPrefix = startIp.Substring(0, startIp.LastIndexOf("."));
                                var endIpPrefix = endIp.Substring(0, endIp.LastIndexOf("."));
                                var resIpSuffix = res.IpAddress.Substring(res.IpAddress.LastIndexOf(".") + 1);
                                var startIpSuffix = startIp.Substring(startIp.LastIndexOf(".") + 1);
                                var endIpSuffix = endIp.Substring(endIp.LastIndexOf(".") + 1);
                                int resIpSuffixInt = int.Parse(resIpSuffix);
                                int startIpSuffixInt = int.Parse(startIpSuffix);
                                int endIpSuffixInt = int.Parse(endIpSuffix);
                                if (resIpPrefix == startIpPrefix && resIpPrefix == endIpPrefix)
                                {
                                    if (resIpSuffixInt >= startIpSuffixInt && resIpSuffixInt <= endIpSuffixInt)
                                    {
                                        NLogHelper.LogDebug($"范围搜索{startIp}-{endIp}到设备{res.Sn}");
                                        // The second argument is Count + 1, giving each row a
                                        // 1-based sequence number in discovery order.
                                        Devicelist.Add(
                                            new AppointIpDeviceModel(
                                                res.Sn,
                                                Devicelist.Count + 1,
                                                res.AliasName,
                                                res.ProductName,
                                                res.IpAddress));
                                        IsEnableOKBtn = true;
                                    }
                                    else
                                    {
                                        NLogHelper.LogDebug($"范围搜索{startIp}-{endIp}，IP不匹配：{res.IpAddress}");
                                    }
                                }
                                else
                                {
                                    NLogHelper.LogDebug($"范围搜索{startIp}-{endIp}，IP前缀不匹配：{res.IpAddress}");
                                }
                            }
                        }
                        else
                        {
                            NLogHelper.LogDebug("搜索到设备，已存在不处理：" + res.Sn);
                        }

                        // Any result, matched or not, hides the loading indicator, so it can
                        // disappear before the four-second wait ends.
                        IsShowLoadingPic = false;
                    });
            });
        }

        #region 批量选择

        private bool? _isSelectedAll;
        /// <summary>
        /// 全选框状态（全选/取消全选/部分选择）
        /// </summary>
        public bool? IsSelectedAll
        {
            get
            {
                return this._isSelectedAll;
            }
            set
            {
                _ = this.SetProperty(ref this._isSelectedAll, value);
            }
        }

        private void Devicelist_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateIsSelectedAll();
        }

        /// <summary>
        /// 更新全选框状态
        /// </summary>
        private void UpdateIsSelectedAll()
        {
            // An empty list gives the indeterminate state rather than false.
            if (Devicelist == null || Devicelist.Count <= 0)
            {
                IsSelectedAll = null;
                return;
            }
            // Checks every row: all selected gives true, none selected gives false, and a mix
            // gives null. This runs only on collection changes, not when a row's IsSelected
            // changes.
            if (Devicelist.All(d => d.IsSelected))
            {
                IsSelectedAll = true;
            }
            else if (Devicelist.All(d => !d.IsSelected))
            {
                IsSelectedAll = false;
            }
            else
            {
                IsSelectedAll = null;
            }
        }

        #endregion
    }
}
