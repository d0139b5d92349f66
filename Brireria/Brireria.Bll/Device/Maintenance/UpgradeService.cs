/*
 * Coordinates device upgrades through one process-wide instance that holds a tab session per local
 * package file, one online session and an aggregate list of devices sent to upgrade. A request
 * enters through Upgrade. The device is marked Waiting and recorded in the aggregate list.
 * UpgradeSingle then starts it unless five devices are already Transferring. Executor callbacks
 * return through UpdateView on the UI dispatcher, which collapses failures, fills error text,
 * starts the next waiting device and broadcasts state through MessageCenter, also toggling sleep
 * prevention. The MD5 of a local package is computed on a worker thread and cached under one lock
 * shared with the package setter.
 */
using Brireria.Base.Log;
using Base.MessageCenter;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Upgrade;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.Upgrade;
using System.IO;
namespace Brireria.Bll.Device.Maintenance
{
    /// <summary>
    /// All state lives in the single object returned by Instance, so every caller shares the same
    /// tabs, online list and aggregate list.
    /// </summary>
    public class UpgradeService
    {
        #region Property

        /// <summary>
        ///     升级设备列表
        /// </summary>
        private List<UpgradeDeviceModel> _upgradeDeviceList;

        /// <summary>
        ///     升级包信息
        /// </summary>
        private PkgVersionInfoModel _pkgVersionInfoModel;

        /// <summary>
        ///     打包文件名
        /// </summary>
        private string _upgradePackageFileName = string.Empty;

        /// <summary>
        ///     升级文件MD5
        /// </summary>
        private string _upgradeFileMd5 = string.Empty;

        /// <summary>
        ///     缓存的文件路径
        /// </summary>
        private string _cachedFilePath = string.Empty;

        /// <summary>
        ///     缓存的文件修改时间
        /// </summary>
        private DateTime _cachedFileTime = DateTime.MinValue;

        /// <summary>
        ///     缓存的文件大小
        /// </summary>
        private long _cachedFileSize;

        /// <summary>
        ///     MD5计算锁
        /// </summary>
        private readonly object _md5TaskLock = new object();
        #endregion

        #region Instance

        /// <summary>
        /// Has the same value as the 10001 case in AnalysisUpgradeErrorCode, which maps to the
        /// "Sys_port_occupied" text.
        /// </summary>
        public const int SETTING_OTHER_LOGINED = 10001;
        /// <summary>
        ///     最大升级数量
        /// </summary>
        private const int MAX_UPGRADE_COUNT = 5;

        /// <summary>
        /// Stays null until the first read of Instance creates it.
        /// </summary>
        private static UpgradeService _instance;

        public static UpgradeService Instance
        {
            get
            {
                // The outer test skips the lock once the instance exists. The inner test stops two
                // threads that both saw null from each building an instance.
                if (_instance == null) lock (_syncRoot) if (_instance == null) _instance = new UpgradeService();
                return _instance;
            }
        }

        /// <summary>
        /// Driven only by NotifyUpgradeStateChanged: sleep is prevented while anything is upgrading
        /// and recovered when nothing is.
        /// </summary>
        private readonly SleepPreventer _sleepPreventer = new SleepPreventer();
        /// <summary>
        /// Kept in tab order; AddLocalPackage re-inserts an overwritten tab at its old index so the
        /// order does not shift.
        /// </summary>
        private readonly List<UpgradePackageSession> _localPackages = new();

        /// <summary>
        /// Private, so Instance is the only way to obtain the service.
        /// </summary>
        private UpgradeService()
        {
        }

        #endregion

        #region 多Tab升级（本地 / 在线 独立会话）

        /// <summary>
        /// 本地升级包会话（每个文件一个 Tab）
        /// </summary>
        public IReadOnlyList<UpgradePackageSession> LocalPackages => _localPackages;

        /// <summary>
        /// 当前选中的升级包会话
        /// </summary>
        public UpgradePackageSession? SelectedPackage { get; private set; }

        /// <summary>
        /// 在线升级会话
        /// </summary>
        public OnlineUpgradeSession Online { get; } = new OnlineUpgradeSession();

        #endregion

        #region PublicProperty
        /// <summary>
        /// 兼容结果弹窗：聚合本地多包 + 在线（第一阶段）
        /// </summary>
        public List<UpgradeDeviceModel> UpgradeDeviceList
        {
            // Created on first read, so a null passed to the setter is replaced by an empty list
            // on the next read and callers never see null.
            get => _upgradeDeviceList ??= new List<UpgradeDeviceModel>();
            set => _upgradeDeviceList = value;
        }

        
        /// <summary>
        /// 当前选中的升级包信息
        /// </summary>
        public PkgVersionInfoModel PkgVersionInfoModel
        {
            get => _pkgVersionInfoModel;
            set
            {
                // Changing the selected package invalidates the cached hash. All four cache fields
                // are cleared under the lock GetMd5Task uses, so its next call rehashes instead of
                // returning the previous file's MD5.
                _pkgVersionInfoModel = value;
                lock (_md5TaskLock)
                {
                    _upgradeFileMd5 = string.Empty;
                    _cachedFilePath = string.Empty;
                    _cachedFileSize = 0;
                    _cachedFileTime = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// 当前选中包的显示名
        /// </summary>
        public string UpgradePackageFileName
        {
            get => _upgradePackageFileName;
            set => _upgradePackageFileName = value;
        }
        /// <summary>
        ///     修改升级数量的方法
        /// </summary>
        public Action RefreshUpgradeCount { get; set; }

        /// <summary>
        ///     当前升级方式
        /// </summary>
        private UpgradeMethodType _upgradeMethodType = UpgradeMethodType.OnLine;

        /// <summary>
        ///     当前升级方式
        /// </summary>
        public UpgradeMethodType UpgradeMethodType
        {
            get => _upgradeMethodType;
            // UpgradeSingle branches on this one service-wide value, not on whether the device
            // came from a local tab or the online session, so it must match the kind of upgrade
            // being started.
            set => _upgradeMethodType = value;
        }
            

        /// <summary>
        /// 是否有设备正在升级中（全部 Tab 聚合）
        /// </summary>
        public bool HasUpgradingDevices =>
            _localPackages.Any(p => p.HasUpgradingDevices)
            || Online.HasUpgradingDevices
            || UpgradeDeviceList.Any(x => x.UpgradeState.IsUpgrading());

        /// <summary>
        /// 关闭窗口时的升级状态记录（用于重新进入判断）
        /// </summary>
        private bool? _hasUpgradingDevicesWhenClosed;

        /// <summary>
        /// Reads false until RecordClosingState has run, and again after ClearClosingState.
        /// </summary>
        public bool HasUpgradingDevicesWhenClosed => _hasUpgradingDevicesWhenClosed ?? false;

        public void RecordClosingState()
        {
            // Snapshot taken when the window closes. ApplyReenterCleanup later uses it to keep
            // tabs and online devices that had started, even if none is still upgrading on
            // reentry.
            _hasUpgradingDevicesWhenClosed = HasUpgradingDevices;
            NLogHelper.LogInfo(LogModuleType.Device,
                $"记录关闭窗口时的升级状态：HasUpgradingDevicesWhenClosed = {_hasUpgradingDevicesWhenClosed.Value}");
        }

        public void ClearClosingState()
        {
            // Back to null, so HasUpgradingDevicesWhenClosed reads false, matching the logged
            // value.
            _hasUpgradingDevicesWhenClosed = null;
            NLogHelper.LogInfo(LogModuleType.Device, "已清除关闭窗口时的升级状态：HasUpgradingDevicesWhenClosed = False");
        }

        /// <summary>
        /// 清空 Session 化数据（用于单元测试）
        /// </summary>
        public void ClearSessionsForTest()
        {
            // Empties every session source and the aggregate list and drops the selection and
            // closing snapshot, leaving the singleton as after construction apart from method,
            // package and MD5 fields.
            _localPackages.Clear();
            Online.Devices.Clear();
            SelectedPackage = null;
            _upgradeDeviceList = new List<UpgradeDeviceModel>();
            _hasUpgradingDevicesWhenClosed = null;
        }

        /// <summary>
        /// 设备是否在正在进行的升级任务中（用于防止 Tab 间重复升级）
        /// </summary>
        public bool IsDeviceInUpgradeTask(string sn)
        {
            // A serial number counts as busy if any local tab or the online session reports it in
            // a task; this lets one tab refuse a device another tab is already upgrading.
            return _localPackages.Any(p => p.IsDeviceInUpgradeTask(sn))
                   || Online.IsDeviceInUpgradeTask(sn);
        }

        /// <summary>
        /// 关闭窗口时清理：清空所有在线设备和本地 Tab 的已选设备列表
        /// </summary>
        public void ClearTabSelectionAndIdleLists(UpgradeMethodType method)
        {
            // For the online method every online device is removed whatever its state, and local
            // tabs are left untouched.
            if (method == UpgradeMethodType.OnLine)
            {
                var onlineRemoved = Online.Devices.Count;
                Online.Devices.Clear();
                NLogHelper.LogInfo(LogModuleType.Device,
                    $"ClearTabSelectionAndIdleLists Online cleared count={onlineRemoved}");
                return;
            }

            // Ids are collected before removal only so the log line can name them.
            var removedIds = _localPackages
                .Where(p => p.Method == method)
                .Select(p => p.PackageId)
                .ToList();
            // Removes every tab of this method regardless of its device states; tabs of other
            // methods, and a selection pointing at one of them, remain.
            _localPackages.RemoveAll(p => p.Method == method);
            if (SelectedPackage != null && SelectedPackage.Method == method) SelectedPackage = null;
            NLogHelper.LogInfo(LogModuleType.Device,
                $"ClearTabSelectionAndIdleLists local method={method} removed=[{string.Join(",", removedIds)}] remain={_localPackages.Count}");
        }

        /// <summary>
        /// 重新进入升级窗口：仅清理非升级中的设备与 Tab
        /// </summary>
        public void ApplyReenterCleanup()
        {
            var beforeLocal = _localPackages.Count;
            var beforeOnline = Online.Devices.Count;
            // Read once so the local and online rules below use the same snapshot.
            var keepByClosing = HasUpgradingDevicesWhenClosed;

            // The keep rule runs twice, here for the log and in RemoveAll below. Nothing changes
            // between the two passes, so both select the same tabs.
            var removedLocalIds = _localPackages
                .Where(p => !ShouldKeepLocalPackageOnReenter(p, keepByClosing))
                .Select(p => p.PackageId)
                .ToList();

            _localPackages.RemoveAll(p => !ShouldKeepLocalPackageOnReenter(p, keepByClosing));

            // If anything is still upgrading, or was when the window closed, only devices still in
            // NotStart are dropped. Running and finished ones stay. Example: NotStart,
            // Transferring and UpgradeSuccessed with keepByClosing true leaves the last two.
            // Otherwise the online list is emptied.
            if (Online.HasUpgradingDevices || keepByClosing)
                Online.Devices.RemoveAll(d => d.UpgradeState == UpgradeState.NotStart);
            else
                Online.Devices.Clear();

            // A selection removed above falls back to the first remaining tab, or to null when no
            // tab is left.
            if (SelectedPackage != null && !_localPackages.Contains(SelectedPackage))
                SelectedPackage = _localPackages.FirstOrDefault();

            NLogHelper.LogInfo(LogModuleType.Device,
                $"ApplyReenterCleanup beforeLocal={beforeLocal} removed=[{string.Join(",", removedLocalIds)}] " +
                $"afterLocal={_localPackages.Count} beforeOnline={beforeOnline} afterOnline={Online.Devices.Count} " +
                $"keepByClosing={keepByClosing} selected={SelectedPackage?.PackageId}");
        }

        /// <summary>
        /// Example: a tab whose only device is UpgradeSuccessed is kept when keepByClosing is true
        /// and dropped when false. A tab that reports HasUpgradingDevices is kept in both cases.
        /// </summary>
        private static bool ShouldKeepLocalPackageOnReenter(UpgradePackageSession package, bool keepByClosing)
        {
            if (package.HasUpgradingDevices) return true;
            if (!keepByClosing) return false;
            return package.Devices.Any(d => d.UpgradeState != UpgradeState.NotStart);
        }

        /// <summary>
        /// 添加本地升级包 Tab（同名会自动删除已存在的 Tab）
        /// </summary>
        public UpgradePackageSession AddLocalPackage(string filePath, string displayName, PkgVersionInfoModel info, UpgradeMethodType method)
        {
            // 同名升级包：删除已存在的 Tab，以新文件覆盖
            var existingTab = _localPackages.FirstOrDefault(p =>
                string.Equals(p.DisplayName, displayName, StringComparison.Ordinal) && p.Method == method);
            // 记录被覆盖的旧 Tab 位置和进行中的设备，新 Tab 插入同一位置继承状态
            var existingIndex = -1;
            // Devices that have left NotStart move into the replacement tab so running and
            // finished results stay visible. Untouched devices are discarded with the old tab.
            var historicalDevices = new List<UpgradeDeviceModel>();
            if (existingTab != null)
            {
                existingIndex = _localPackages.IndexOf(existingTab);
                historicalDevices = existingTab.Devices.Where(d => d.UpgradeState != UpgradeState.NotStart).ToList();
                NLogHelper.LogInfo(LogModuleType.Device,
                    $"AddLocalPackage 同名覆盖 removeId={existingTab.PackageId} name={displayName} index={existingIndex} keepInTask={historicalDevices.Count}");
                _localPackages.RemoveAt(existingIndex);
                // The old session no longer exists, so a selection pointing at it is dropped
                // before the new session takes its place.
                if (SelectedPackage?.PackageId == existingTab.PackageId)
                    SelectedPackage = null;
            }

            var session = new UpgradePackageSession
            {
                Method = method,
                FilePath = filePath,
                DisplayName = displayName,
                PkgInfo = info
            };
            // 继承历史任务设备
            foreach (var d in historicalDevices)
                session.Devices.Add(d);
            // Example: tabs [A, B, C] and B added again. B is removed at index 1 and the new
            // session is inserted at 1, giving [A, B', C]. A name not yet present is appended
            // instead.
            if (existingIndex >= 0)
                _localPackages.Insert(existingIndex, session);
            else
                _localPackages.Add(session);
            // The new or replacing tab always becomes the selection.
            SelectedPackage = session;
            NLogHelper.LogInfo(LogModuleType.Device,
                $"AddLocalPackage id={session.PackageId} name={displayName} method={method} file={System.IO.Path.GetFileName(filePath)} overwritten={existingTab != null} index={(existingIndex >= 0 ? existingIndex : _localPackages.Count - 1)}");
            return session;
        }

        /// <summary>
        /// 删除本地升级包 Tab（仅无进行中任务时允许）
        /// </summary>
        public void RemoveLocalPackage(string packageId)
        {
            var pkg = _localPackages.FirstOrDefault(x => x.PackageId == packageId);
            if (pkg is null)
            {
                NLogHelper.LogWarn(LogModuleType.Device, "RemoveLocalPackage 未找到 id=" + packageId);
                return;
            }
            // Refusal and a missing id only log, so the caller gets no signal and the tab list is
            // unchanged.
            if (!pkg.CanDelete)
            {
                NLogHelper.LogWarn(LogModuleType.Device,
                    $"RemoveLocalPackage 拒绝 id={packageId} HasUpgrading={pkg.HasUpgradingDevices} deviceCount={pkg.Devices.Count}");
                return;
            }
            _localPackages.Remove(pkg);
            // Removing the selected tab moves the selection to the first remaining tab, or to
            // null.
            if (SelectedPackage?.PackageId == packageId) SelectedPackage = _localPackages.FirstOrDefault();
            NLogHelper.LogInfo(LogModuleType.Device, "RemoveLocalPackage 成功 id=" + packageId);
        }

        /// <summary>
        /// 选中升级包 Tab（切换升级包文件）
        /// </summary>
        public void SelectPackage(string packageId)
        {
            // An unknown id sets the selection to null rather than keeping the previous one.
            SelectedPackage = _localPackages.FirstOrDefault(x => x.PackageId == packageId);
            NLogHelper.LogInfo(LogModuleType.Device,
                $"SelectPackage id={packageId} hit={SelectedPackage != null} deviceCount={SelectedPackage?.Devices.Count ?? 0}");
        }

        /// <summary>
        /// 兼容旧调用：在当前选中的升级包中升级设备（旧序列化链路）
        /// </summary>
        public void Upgrade(string sn, string? packageId = null)
        {
            NLogHelper.LogInfo(LogModuleType.Device, "Upgrade 请求 sn=" + sn + " packageId=" + packageId);

            // 查找设备模型：packageId == null 去 Online，否则去本地包
            UpgradeDeviceModel upgradeDevice = null;
            // A null packageId means the online session. The device is then not bound to any tab,
            // and its package comes from its own online package info.
            if (packageId == null)
            {
                upgradeDevice = Online.Devices.FirstOrDefault(d => d.DeviceModel.Sn == sn);
            }
            else
            {
                var local = _localPackages.FirstOrDefault(p => p.PackageId == packageId);
                upgradeDevice = local?.Devices.FirstOrDefault(d => d.DeviceModel.Sn == sn);
                if (upgradeDevice != null && local != null)
                {
                    // Binding PackageId lets ResolveLocalPkgInfo and the name lookup in
                    // UpgradeSingle find this tab later.
                    upgradeDevice.PackageId = local.PackageId;
                    // A device not yet started, or failed, takes the tab's current package, so a
                    // retry after overwriting the tab uses the new file. A device already in
                    // progress keeps the package it began with and only gets the tab's package if
                    // it had none.
                    if (upgradeDevice.UpgradeState == UpgradeState.NotStart ||
                        upgradeDevice.UpgradeState == UpgradeState.UpgradeFailed)
                        upgradeDevice.ExecutingPkgInfo = local.PkgInfo;
                    else
                        upgradeDevice.ExecutingPkgInfo ??= local.PkgInfo;
                }
            }

            if (upgradeDevice is null)
            {
                NLogHelper.LogWarn(LogModuleType.Device, "Upgrade 未找到设备 sn=" + sn + " packageId=" + packageId);
                return;
            }
            // Only devices whose Status is Online are started; any other device is logged and left
            // in its current state.
            if (upgradeDevice.Status != DeviceStatus.Online)
            {
                NLogHelper.LogWarn(LogModuleType.Device,
                    $"Upgrade 跳过非在线已登录设备 sn={sn} status={upgradeDevice.Status}");
                return;
            }
            // Set to Waiting before UpgradeSingle. If the concurrency limit makes UpgradeSingle
            // return at once, GetWaitingStartUpgradeDevice can pick the device up later.
            upgradeDevice.UpgradeState = UpgradeState.Waiting;
            // Replaces any earlier record with this serial number, so this path leaves at most one
            // entry per SN in the aggregate list.
            UpgradeDeviceList.RemoveAll(x => x.DeviceModel.Sn == sn);
            UpgradeDeviceList.Add(upgradeDevice);
            UpgradeSingle(upgradeDevice);
        }

        /// <summary>
        /// 是否有已完成的升级设备（用于升级结果按钮显示）
        /// </summary>
        public bool HasCompletedUpgradeDevices => UpgradeDeviceList.Any(x => x.UpgradeState.IsUpgradeComplete());

        /// <summary>
        /// 是否有任何升级记录（用于升级结果按钮显示）
        /// </summary>
        public bool HasUpgradeRecords => UpgradeDeviceList.Any();

        /// <summary>
        /// 获取设备是否存在正在升级的情况
        /// </summary>
        /// <param name="deviceSn">设备SN</param>
        /// <returns></returns>
        public bool IsDeviceUpgrading(string deviceSn)
        {
            // An empty or whitespace SN is never upgrading. Otherwise local tabs, the online
            // session and the aggregate list are checked in that order.
            if (string.IsNullOrWhiteSpace(deviceSn))
                return false;
            if (_localPackages.SelectMany(p => p.Devices).Any(d => d.DeviceModel.Sn == deviceSn && d.UpgradeState.IsUpgrading()))
                return true;
            if (Online.Devices.Any(d => d.DeviceModel.Sn == deviceSn && d.UpgradeState.IsUpgrading()))
                return true;
            // Only the first aggregate entry with this SN is examined.
            var upgradeDevice = UpgradeDeviceList.FirstOrDefault(x => x.DeviceModel.Sn == deviceSn);
            return upgradeDevice is not null && upgradeDevice.UpgradeState.IsUpgrading();
        }

        /// <summary>
        ///     获取待开始升级的设备
        /// </summary>
        private void GetWaitingStartUpgradeDevice()
        {
            // Starts at most one device per call. It runs after each failure, transfer completion
            // and success, so each freed slot starts one waiting device. Waiting devices that are
            // not Online are skipped and stay Waiting.
            var waitingDevice = UpgradeDeviceList.FirstOrDefault(x =>
                x.UpgradeState == UpgradeState.Waiting && x.Status == DeviceStatus.Online);
            if (waitingDevice is not null)
                UpgradeSingle(waitingDevice);
        }

        /// <summary>
        ///     在线升级
        /// </summary>
        private void SingleOnlineUpgrade(UpgradeDeviceModel upgradeDevice)
        {
            // The file name parsed from this URL becomes the local download name. An empty or
            // unparsable URL fails the device with the 1008 text.
            var url = upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.Url;
            if (!TryGetOnlineUpgradeFileName(url, out var fileName))
            {
                FailInvalidOnlinePackage(upgradeDevice);
                return;
            }

            // Replaces the Transferring state UpgradeSingle set just before.
            upgradeDevice.UpgradeState = UpgradeState.DownLoading;
            NotifyUpgradeStateChanged();
            // No MD5 task is passed. The expected hash travels in the request from the online
            // package info.
            var upgradeExecuter = new UpgradeExecuter(upgradeDevice.DeviceModel, null);
            var onlineUpgradeRequest = new OnlineUpgradeRequest
            {
                LocalPath = Path.Combine(Config.CommonFolderHelper.UpgradePackageFolder, fileName),
                UpgradeFileName = fileName,
                MD5 = upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.Checksum.Md5,
                Version = upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.Version,
                Size = upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.Size,
                Url = url,
                IsSystemPackage = upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.IsSystemPackage
            };
            NLogHelper.LogInfo(LogModuleType.Device, upgradeDevice.DeviceModel.Sn + " SingleOnlineUpgrade url: " + onlineUpgradeRequest.Url);
            // Every progress and result callback goes through UpdateView, which moves it onto the
            // UI dispatcher.
            upgradeExecuter.OnlineUpgrade(onlineUpgradeRequest, (state, result) => { UpdateView(upgradeDevice, state, result); });
        }

        private void FailInvalidOnlinePackage(UpgradeDeviceModel upgradeDevice)
        {
            NLogHelper.LogInfo(LogModuleType.Device, upgradeDevice.DeviceModel.Sn + " SingleOnlineUpgrade error");
            // The text is set before UpdateView, because AnalysisUpgradeFailed keeps existing text
            // and would otherwise leave it as set here.
            upgradeDevice.UpgradeFailedText = ResourceDictionaryManager.GetResource("Upgrade_Error1008");
            UpdateView(upgradeDevice, UpgradeState.UpgradeFailed);
        }

        private static bool TryGetOnlineUpgradeFileName(string url, out string fileName)
        {
            fileName = string.Empty;
            if (string.IsNullOrWhiteSpace(url)) return false;
            try
            {
                // Example: "a/b/pkg.bin?v=2" gives path "a/b/pkg.bin". LastIndexOf('/') is 3, so
                // Substring(4, 7) is "pkg.bin". A path ending in '/' gives an empty name and
                // false. With no '/', LastIndexOf is -1 and the whole path is returned.
                var path = url.Contains('?') ? url.Split('?')[0] : url;
                fileName = path.Substring(path.LastIndexOf('/') + 1, path.Length - path.LastIndexOf('/') - 1);
                return !string.IsNullOrWhiteSpace(fileName);
            }
            catch (Exception ex)
            {
                NLogHelper.LogInfo(LogModuleType.Device, "TryGetOnlineUpgradeFileName ex:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A new list is built on every read. Only Transferring counts toward the limit, so
        /// downloading, upgrading or restarting devices do not hold a slot.
        /// </summary>
        private static List<UpgradeState> Upgradings => new()
        {
            UpgradeState.Transferring,
        };

        /// <summary>
        /// Counts only the aggregate list; devices present only in a tab or the online session are
        /// not counted.
        /// </summary>
        private int UpgradingCout => UpgradeDeviceList.Count(x => Upgradings.Contains(x.UpgradeState));

        /// <summary>
        ///     单个升级
        /// </summary>
        /// <param name="upgradeDevice"></param>
        public void UpgradeSingle(UpgradeDeviceModel upgradeDevice)
        {
            // At the limit the call returns without touching state, so a device from Upgrade stays
            // Waiting. Example: with five devices Transferring, a sixth returns here. When one
            // reports TransferCompleted, UpdateView starts the next waiting device.
            if (UpgradingCout >= MAX_UPGRADE_COUNT) return;
            // An invalid online URL fails the device before it is marked Transferring, so it never
            // takes a slot.
            if (UpgradeMethodType == UpgradeMethodType.OnLine &&
                !TryGetOnlineUpgradeFileName(upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.Url, out _))
            {
                FailInvalidOnlinePackage(upgradeDevice);
                return;
            }

            // Marked Transferring before the executor starts, so the device counts toward the
            // limit for the very next call.
            upgradeDevice.UpgradeState = UpgradeState.Transferring;
            NotifyUpgradeStateChanged();
            if (UpgradeMethodType == UpgradeMethodType.USB ||
                UpgradeMethodType == UpgradeMethodType.LocalDegrade)
            {
                var pkgInfo = ResolveLocalPkgInfo(upgradeDevice);
                // No package from the device, its tab or the service-wide selection: the device
                // fails without an executor being created.
                if (pkgInfo is null)
                {
                    NLogHelper.LogError(LogModuleType.Device,
                        $"{upgradeDevice.DeviceModel.Sn} 本地升级包信息为空 packageId={upgradeDevice.PackageId}");
                    UpdateView(upgradeDevice, UpgradeState.UpgradeFailed);
                    return;
                }
                // Each branch starts its MD5 task now on a worker thread. The executor receives
                // the Task, so the hash may still be computing when the executor begins.
                AbsUpgradeExecuter upgradeExecuter =
                    UpgradeMethodType == UpgradeMethodType.LocalDegrade
                        ? new DegradeExecuter(upgradeDevice.DeviceModel, GetMd5Task(pkgInfo.Path))
                        : new UpgradeExecuter(upgradeDevice.DeviceModel, GetMd5Task(pkgInfo.Path));
                // Uses the bound tab's display name when the device has one, else the package file
                // name.
                var packageName = _localPackages
                    .FirstOrDefault(p => p.PackageId == upgradeDevice.PackageId)?.DisplayName
                    ?? Path.GetFileName(pkgInfo.Path);
                SingleUpgrade(upgradeDevice, pkgInfo, upgradeExecuter, packageName);
            }
            else if (UpgradeMethodType == UpgradeMethodType.OnLine)
            {
                SingleOnlineUpgrade(upgradeDevice);
            }
            else
            {
                // Any other method fails the device immediately.
                NLogHelper.LogInfo(LogModuleType.Device,
                    $"{upgradeDevice.DeviceModel.Sn} UpgradeCommand error _upgradeMethodType:{UpgradeMethodType}");
                UpdateView(upgradeDevice, UpgradeState.UpgradeFailed);
            }
        }

        /// <summary>
        /// 解析设备应使用的本地升级包信息（优先会话绑定，否则回退到当前选中包）
        /// </summary>
        private PkgVersionInfoModel? ResolveLocalPkgInfo(UpgradeDeviceModel upgradeDevice)
        {
            // Priority: the package the device was started with, then its bound tab's package,
            // then the service-wide PkgVersionInfoModel. That last one may be null, which
            // UpgradeSingle treats as a failure.
            if (upgradeDevice.ExecutingPkgInfo != null) return upgradeDevice.ExecutingPkgInfo;
            if (!string.IsNullOrEmpty(upgradeDevice.PackageId))
            {
                var session = _localPackages.FirstOrDefault(p => p.PackageId == upgradeDevice.PackageId);
                if (session?.PkgInfo != null)
                {
                    NLogHelper.LogInfo(LogModuleType.Device,
                        $"{upgradeDevice.DeviceModel.Sn} ResolveLocalPkgInfo from session id={upgradeDevice.PackageId}");
                    return session.PkgInfo;
                }
            }
            return PkgVersionInfoModel;
        }

        /// <summary>
        ///     单个升级
        /// </summary>
        /// <param name="upgradeDevice"></param>
        private void SingleUpgrade(UpgradeDeviceModel upgradeDevice, PkgVersionInfoModel pkgVersionInfoModel,
            AbsUpgradeExecuter upgradeExecuter,
            string? upgradeFileName = null)
        {
            var localUpgradeRequest = new LocalUpgradeRequest
            {
                LocalPath = pkgVersionInfoModel.Path,
                UpgradeFileName = upgradeFileName ?? UpgradePackageFileName,
                Version = pkgVersionInfoModel.PkgVersion,
                Size = pkgVersionInfoModel.Size,
                IsSystemPackage = pkgVersionInfoModel.IsSystemPackage
            };
            // Results flow back through UpdateView for this device.
            upgradeExecuter.OnUpgrade(localUpgradeRequest,
                (state, result) => { UpdateView(upgradeDevice, state, result); });
        }

        /// <summary>
        ///     文件MD5计算任务
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private Task<string> GetMd5Task(string filePath)
        {
            // Runs on the thread pool. The lock serialises concurrent hash computations and guards
            // the single-entry cache that the PkgVersionInfoModel setter clears.
            return Task.Run(() =>
            {
                lock (_md5TaskLock)
                {
                    try
                    {
                        // Reading Length for a missing file throws; the catch below logs it and
                        // the task result is null.
                        var currentFileInfo = new FileInfo(filePath);
                        
                        // 检查是否需要重新计算MD5
                        if (string.IsNullOrWhiteSpace(_upgradeFileMd5) ||
                            _cachedFilePath != filePath ||
                            _cachedFileSize != currentFileInfo.Length ||
                            _cachedFileTime != currentFileInfo.LastWriteTime)
                        {
                            _upgradeFileMd5 = FileManager.GetMD5WithFilePath(filePath);
                            _cachedFilePath = filePath;
                            _cachedFileSize = currentFileInfo.Length;
                            _cachedFileTime = currentFileInfo.LastWriteTime;
                            
                            NLogHelper.LogInfo(LogModuleType.Device, $"重新计算MD5，文件：{filePath}，大小：{currentFileInfo.Length}，修改时间：{currentFileInfo.LastWriteTime}");
                        }
                        else
                        {
                            NLogHelper.LogDebug(LogModuleType.Device, $"使用缓存的MD5，文件：{filePath}");
                        }

                        return _upgradeFileMd5;
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogError(LogModuleType.Device, $"GetMd5Task 计算MD5失败：{filePath}", ex);
                        return null;
                    }
                }
            });
        }

        #region UpdateView

        /// <summary>
        ///     更新视图
        /// </summary>
        private void UpdateView(UpgradeDeviceModel upgradeDeviceModel, UpgradeState upgradeState,
            BaseUpgradeResult? baseUpgradeResult = null)
        {
            // Callbacks may arrive on worker threads. All state changes, counts and the start of
            // the next waiting device run on the UI dispatcher instead.
            TaskAsyncHelper.ToUiDispatcher(() =>
            {
                try
                {
                    // The reported state is stored first; the failure branch then overwrites it
                    // with UpgradeFailed.
                    upgradeDeviceModel.UpgradeState = upgradeState;
                    switch (upgradeState)
                    {
                        // Every failure kind is collapsed to UpgradeFailed after the text is
                        // derived from the specific state, so later checks only need that one
                        // failed value.
                        case UpgradeState.DownLoadFailed:
                        case UpgradeState.DeviceDownloadFailed:
                        case UpgradeState.TransferFailed:
                        case UpgradeState.SendUpgradeCommandFailed:
                        case UpgradeState.SendOtaUpgradeCommandFailed:
                        case UpgradeState.GetOTAUpgradeStateFailed:
                        case UpgradeState.UpgradeFailed:
                        case UpgradeState.UpgradeFail:
                        case UpgradeState.UnknownFailed:
                        case UpgradeState.FailUpgrading:
                        {
                            NLogHelper.LogInfo(LogModuleType.Device, $"{upgradeDeviceModel.DeviceModel.Sn} 升级失败 {upgradeState}");
                            AnalysisUpgradeFailed(upgradeDeviceModel, upgradeState, baseUpgradeResult);
                            upgradeDeviceModel.UpgradeState = UpgradeState.UpgradeFailed;
                            upgradeDeviceModel.Progress = 0;
                            RefreshUpgradeCount?.Invoke();
                            // The next waiting device is started before listeners are notified, so
                            // the broadcast already reflects it.
                            GetWaitingStartUpgradeDevice();
                            NotifyUpgradeStateChanged();
                            NotifyUpgradeDeviceResultChanged(upgradeDeviceModel.DeviceModel.Sn);
                        }
                            break;
                        case UpgradeState.DownLoading:     
                        case UpgradeState.DeviceDownloading:
                        case UpgradeState.Transferring:   
                        case UpgradeState.Upgrading:      
                        case UpgradeState.OtaUpgrading:   
                        {
                            // Progress changes only when the result is an UpgradeProgress; other
                            // results in these states just log.
                            if (baseUpgradeResult is UpgradeProgress upgradeProgress)
                            {
                                upgradeDeviceModel.Progress = upgradeProgress.Progress;
                            }
                            else
                            {
                                NLogHelper.LogInfo(LogModuleType.Device, $"{upgradeDeviceModel.DeviceModel.Sn} {upgradeDeviceModel.UpgradeState} not upgradeProgress");
                            }
                        }
                            break;
                        case UpgradeState.TransferCompleted:
                        {
                            // Leaving Transferring frees a slot counted by UpgradingCout, so a
                            // waiting device can start now rather than after the reboot.
                            GetWaitingStartUpgradeDevice();
                        }
                            break;
                        case UpgradeState.Restarting:
                        {
                            // Progress restarts from zero for the phase after the reboot.
                            upgradeDeviceModel.Progress = 0;
                        }
                            break;
                        case UpgradeState.UpgradeSuccessed:
                        {
                            RefreshUpgradeCount?.Invoke();
                            GetWaitingStartUpgradeDevice();
                            NotifyUpgradeStateChanged();
                            NotifyUpgradeDeviceResultChanged(upgradeDeviceModel.DeviceModel.Sn);
                        }
                            break;
                        case UpgradeState.Waiting:
                        {
                            // No-op: no transition or UI change for this state
                        }
                            break;
                    }
                }
                catch (Exception exception)
                {
                    // The exception is logged and not rethrown, so it does not escape the
                    // dispatched action. The device keeps whatever state was set before the throw.
                    NLogHelper.LogError(LogModuleType.Device, $"{upgradeDeviceModel.DeviceModel.Sn} 升级异常 {upgradeState} ", exception);
                }
            });
        }

        /// <summary>
        ///     通知升级状态变化（广播到所有 Tab）
        /// </summary>
        private void NotifyUpgradeStateChanged()
        {
            // Read once so the sleep control and the published flag agree.
            var hasUpgrading = HasUpgradingDevices;
            
            // 根据升级状态控制休眠防护
            if (hasUpgrading)
                _sleepPreventer.PreventSleep();
            else
                _sleepPreventer.RecoverSleep();
                
            // Subscribers receive whether any device is upgrading across all sources.
            MessageCenter.Instance.Publish(this,
                new MessageEventArgs("UpgradeStateChanged", hasUpgrading));
        }

        /// <summary>
        ///     通知某设备升级结果已刷新（用于子页重新加载）
        /// </summary>
        private void NotifyUpgradeDeviceResultChanged(string deviceSn)
        {
            // The payload is the serial number whose result changed.
            MessageCenter.Instance.Publish(this,
                new MessageEventArgs("UpgradeDeviceResultChanged", deviceSn));
        }

        /// <summary>
        ///     解析升级失败原因
        /// </summary>
        private static void AnalysisUpgradeFailed(UpgradeDeviceModel upgradeDeviceModel, UpgradeState upgradeState,
            BaseUpgradeResult? baseUpgradeResult)
        {
            // The first text set wins; later failures of the same device do not overwrite it here.
            if (!string.IsNullOrWhiteSpace(upgradeDeviceModel.UpgradeFailedText)) return;

            // The error code is tried first, then a numeric Description. Example: ErrorCode 0 is
            // not listed and Description is "1005", so 1005 is parsed and mapped to
            // Upgrade_Error1005. A Description of "abc" gives the timeout text.
            if ((upgradeState == UpgradeState.UpgradeFailed
                 || upgradeState == UpgradeState.UpgradeFail) is true
                && baseUpgradeResult is UpgradeFailedResult upgradeFailedResult)
            {
                if (AnalysisUpgradeErrorCode(upgradeFailedResult.ErrorCode, out var errorMsg))
                {
                    upgradeDeviceModel.UpgradeFailedText = errorMsg;
                }
                else if (!string.IsNullOrWhiteSpace(upgradeFailedResult.Description) &&
                         int.TryParse(upgradeFailedResult.Description, out var errorCode) &&
                         AnalysisUpgradeErrorCode(errorCode, out errorMsg))
                {
                    upgradeDeviceModel.UpgradeFailedText = errorMsg;
                }
                else
                    upgradeDeviceModel.UpgradeFailedText =
                        ResourceDictionaryManager.GetResource("Common_NetWorkTimeOut");
            }
            else if (upgradeState == UpgradeState.FailUpgrading)
            {
                // FailUpgrading has its own text regardless of the result object.
                upgradeDeviceModel.UpgradeFailedText = ResourceDictionaryManager.GetResource("Upgrade_FailUpgradingMsg");
            }
            else
                upgradeDeviceModel.UpgradeFailedText =
                    ResourceDictionaryManager.GetResource("Common_NetWorkTimeOut");
        }

        /// <summary>
        ///     分析错误码
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        private static bool AnalysisUpgradeErrorCode(int errorCode, out string errorMsg)
        {
            // Listed codes return true with their resource text. Unlisted codes, such as 1011,
            // 1021 or 1022, return false with an empty message so the caller can try another
            // source.
            errorMsg = string.Empty;
            var success = true;
            switch (errorCode)
            {
                case 1001:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1001");
                    break;
                case 1002:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1002");
                    break;
                case 1003:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1003");
                    break;
                case 1004:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1004");
                    break;
                case 1005:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1005");
                    break;
                case 1006:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1006");
                    break;
                case 1007:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1007");
                    break;
                case 1008:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1008");
                    break;
                case 1009:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1009");
                    break;
                case 1010:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1010");
                    break;
                case 1012:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1012");
                    break;
                case 1013:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1013");
                    break;
                case 1014:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1014");
                    break;
                case 1015:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1015");
                    break;
                case 1016:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1016");
                    break;
                case 1017:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1017");
                    break;
                case 1018:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1018");
                    break;
                case 1019:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1019");
                    break;
                case 1020:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1020");
                    break;
                case 1023:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1023");
                    break;
                // Both groups share one resource text.
                case 1 or 4 or 5 or 6 or 7 or 8 or 9 or 10 or 11 or 12 or 51 or 52 or 60 or 61:
                case 2001 or 2004 or 2005 or 2006 or 2007 or 2008 or 2009 or 2010 or 2011 or 2012 or 2051 or 2052 or 2060
                    or 2061:
                    errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error20XX");
                    break;
                case 10001:
                    errorMsg = ResourceDictionaryManager.GetResource("Sys_port_occupied");
                    break;
                // False tells AnalysisUpgradeFailed to try the Description or fall back to the
                // timeout text.
                default:
                    success = false;
                    break;
            }

            return success;
        }

        /// <summary>
        /// 应用 APK 安装
        /// </summary>
        public void UpgradeApk(DeviceModel deviceModel, string file,
            bool isAutoRun, bool isAutoStart, Action<bool> callback)
        {
            // A missing file returns without calling the callback, so a caller waiting on it gets
            // no answer.
            if (!File.Exists(file))
            {
                NLogHelper.LogWarn(LogModuleType.Device, "APK文件不存在: " + file);
                return;
            }

            var fileInfo = new FileInfo(file);
            // Uses the same single-entry MD5 cache. Hashing the APK replaces the cached package
            // hash, so the next package upgrade rehashes its file.
            var executer = new ApkInstallExecuter(deviceModel, GetMd5Task(file));
            // Version is empty and PackageType is Apk. The two flags choose whether the app starts
            // after install and after boot.
            var request = new LocalUpgradeRequest
            {
                LocalPath = file,
                UpgradeFileName = Path.GetFileName(file),
                Version = "",
                Size = fileInfo.Length,
                IsSystemPackage = false,
                PackageType = PackageType.Apk,
                StartupAfterInstalled = isAutoRun,
                StartupAfterBoot = isAutoStart
            };

            // Bypasses UpdateView and the aggregate list. The install has no progress tracking, no
            // sleep prevention and no place in HasUpgradingDevices or the concurrency limit.
            executer.OnUpgrade(request, (state, result) =>
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"{deviceModel.Sn} APK安装状态: {state}");
                // The callback gets true only on UpgradeSuccessed and false only on
                // SendUpgradeCommandFailed. Any other state, other failures included, never calls
                // it.
                if (state == UpgradeState.UpgradeSuccessed)
                    callback(true);
                else if (state == UpgradeState.SendUpgradeCommandFailed)
                    callback(false);
            });
        }
        #endregion


        /// <summary>
        /// Lock object for Instance. As a static field with an initializer it is set during type
        /// initialisation, before Instance can first run, even though it is declared last.
        /// </summary>
        private static readonly object _syncRoot = new object();

        #endregion
    }
}
