/*
 * Carries a package onto a device and tracks the install, reporting every step, progress value and
 * failure through an UpgradeCallback. For an online request, the device fetches the package itself
 * only when it supports OTA and already reports the same package. Otherwise the host downloads the
 * package over HTTP and checks its MD5, then uploads it to the device. The upgrade command is sent
 * next. After that, the device's state is read again and again until it reports installed or
 * failed, or until reads fail too often in a row. Upgrade stores this run's mode and starting
 * versions in fields before any async work starts. Subclasses supply the command sending and the
 * post-command tracking, reusing the protected helpers here.
 */
using System.IO;
using System.Net.Http;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Product;
using Brireria.Bll.Model.Upgrade;
using Brireria.Bll.Software.Upgrade;
using Brireria.Core.Device.Control.Upgrade;
using Brireria.Core.Device.Control.Upgrade.Local;
using Brireria.Core.Device.Control.Upgrade.Online;
using Brireria.Core.Device.Model.Upgrade;

namespace Brireria.Bll.Device.Maintenance
{
    /// <summary>
    /// 升级执行器的基类：准备升级包（传到设备，或让设备自行下载），发送升级命令，读取设备的升级状态。
    /// 升级结果经 UpgradeCallback 报告。
    /// </summary>
    public abstract class AbsUpgradeExecuter
    {
        /// <summary>
        /// 升级超时（秒）
        /// </summary>
        protected const int UPGRADE_TIMEOUT = 1200;

        /// <summary>
        /// 系统包人造进度的总量（每秒一份）
        /// </summary>
        protected const long SYSTEM_TIME = 300;

        /// <summary>
        /// 进度满值
        /// </summary>
        protected const long TOTAL_PROGRESS = 100;

        // 设备报告的升级状态：1 下载中，2 安装中，3 安装完成（即将重启），4 失败
        private const int DEVICE_STATE_DOWNLOADING = 1;
        private const int DEVICE_STATE_UPGRADING = 2;
        private const int DEVICE_STATE_INSTALLED = 3;
        private const int DEVICE_STATE_FAILED = 4;

        /// <summary>
        /// 连续读取设备升级状态失败这么多次即失败
        /// </summary>
        private const int MAX_STATE_READ_FAILURES = 3;

        /// <summary>
        /// A single client shared by every executer for package downloads.
        /// </summary>
        private static readonly HttpClient DownloadClient = new();

        /// <summary>
        /// 读取设备升级状态的间隔
        /// </summary>
        public static TimeSpan StatePollInterval { get; set; } = TimeSpan.FromSeconds(1);

        protected readonly DeviceModel _deviceModel;
        /// <summary>
        /// Optional pending MD5 computation; it is awaited only when a package reaches transfer
        /// without an MD5.
        /// </summary>
        private readonly Task<string>? _getMd5Task;

        /// <summary>
        /// 升级开始时设备的系统版本与主程序版本
        /// </summary>
        protected string _systemVersion = string.Empty;
        protected string _mainVersion = string.Empty;

        /// <summary>
        /// 本次是否由设备自行下载（在线 OTA）
        /// </summary>
        private bool _isOnlineOta;

        /// <summary>
        /// 升级结束时停止跟踪设备状态
        /// </summary>
        private readonly CancellationTokenSource _statusWatch = new();

        protected AbsUpgradeExecuter(DeviceModel deviceModel, Task<string>? getMd5Task)
        {
            _deviceModel = deviceModel;
            _getMd5Task = getMd5Task;
        }

        /// <summary>
        /// 用本地升级包升级
        /// </summary>
        public abstract void OnUpgrade(BaseUpgradeRequest baseUpgradeRequest, UpgradeCallback upgradeCallback);

        /// <summary>
        /// 发送升级命令
        /// </summary>
        protected abstract Task SendUpgradeCommand(IUpgradeRepository upgradeRepository, BaseUpgradeRequest request,
            UpgradeCallback upgradeCallback, bool isOnlineTrigger = false);

        /// <summary>
        /// 升级命令发出后，跟踪设备的安装与重启
        /// </summary>
        protected abstract void GetUpgradeProgress(UpgradeCallback upgradeCallback, bool isSystemPackage, string version,
            bool isOnlineTrigger = false, bool isLocalUpgrade = true);

        #region 检查执行条件

        /// <summary>
        /// 设备型号是否在升级包支持的型号中（未列型号则不限）
        /// </summary>
        protected bool CheckProduct(List<string> supportProducts)
        {
            // A null or empty list means no restriction. Matching ignores case, so a listed "x1"
            // accepts a device whose ProductName is "X1".
            return supportProducts == null || supportProducts.Count == 0
                   || supportProducts.Any(x => string.Equals(x, _deviceModel.ProductName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 升级版本是否高于设备当前版本（系统包比较 "V" 之后的部分）；版本号无法比较时不拦
        /// </summary>
        protected bool CheckVersion(string version, bool isSystemPackage)
        {
            // Only the text after the last 'V' is parsed, so "SYS_V1.2.3" gives 1.2.3, and a
            // string with no 'V' is parsed whole.
            string current = isSystemPackage ? _deviceModel.Version?.SystemVersion : _deviceModel.Version?.TerminalMainVersion;
            // If either side fails to parse, the check passes. An equal version fails, because the
            // target must be strictly greater.
            return !Version.TryParse((version ?? string.Empty).Split('V').Last(), out var target)
                   || !Version.TryParse((current ?? string.Empty).Split('V').Last(), out var now)
                   || target > now;
        }

        /// <summary>
        /// 校验升级信息：升级包须带描述信息
        /// </summary>
        protected Task<CheckIsCanUpgradeResult> Verification(string descriptionInfo)
        {
            // Only the description is checked, and the task is already complete when returned.
            return Task.FromResult(string.IsNullOrWhiteSpace(descriptionInfo)
                ? CheckIsCanUpgradeResult.VerificationFailed
                : CheckIsCanUpgradeResult.CanUpgrade);
        }

        #endregion

        #region 升级

        /// <summary>
        /// 在线升级：设备支持在线 OTA 且已得知同一升级包时由设备自行下载，否则上位机下载后传给设备
        /// </summary>
        public void OnlineUpgrade(OnlineUpgradeRequest onlineUpgradeRequest, UpgradeCallback upgradeCallback)
        {
            // The call returns at once; results arrive only through the callback.
            _ = OnlineUpgradeAsync(onlineUpgradeRequest, upgradeCallback);
        }

        private async Task OnlineUpgradeAsync(OnlineUpgradeRequest request, UpgradeCallback upgradeCallback)
        {
            bool isOnlineOta = false;
            // Self-download needs both the config flag and an OTA repository. Without either,
            // isOnlineOta stays false and the host downloads the package.
            if (_deviceModel.SFConfig?.ConfigInfo?.UpgradeForOta == true
                && new DeviceControlRepositories(_deviceModel).OtaUpgradeRespositoryForOnlineOta is IOtaUpgradeRespository otaRepository)
            {
                var deviceVersion = await otaRepository.GetOtaVersionAsync().ConfigureAwait(false);
                // A failed or empty version query falls back to a host download rather than
                // failing the upgrade.
                isOnlineOta = deviceVersion.IsSuccess && deviceVersion.Data != null
                              && UpgradePackageComparer.IsSame(request, deviceVersion.Data, request.IsSystemPackage);
            }

            NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} 在线升级 isOnlineOta={isOnlineOta} url={request.Url}");
            // When the device downloads the package itself, DownloadAsync is skipped. A failed
            // download has already reported DownLoadFailed, so nothing more happens here.
            if (isOnlineOta || await DownloadAsync(request, upgradeCallback).ConfigureAwait(false))
            {
                // isOnlineTrigger is true on this path whichever way the package was delivered.
                Upgrade(request, upgradeCallback, true, isOnlineOta);
            }
        }

        /// <summary>
        /// 升级：非在线 OTA 时先把升级包传到设备，再发送升级命令
        /// </summary>
        protected void Upgrade(BaseUpgradeRequest request, UpgradeCallback upgradeCallback, bool isOnlineTrigger, bool isOnlineOta)
        {
            // These fields are set synchronously before UpgradeAsync starts, so SendUpgradeCommand
            // and the subclasses read this run's mode and the versions the device reported before
            // upgrading.
            _isOnlineOta = isOnlineOta;
            _systemVersion = _deviceModel.Version?.SystemVersion ?? string.Empty;
            _mainVersion = _deviceModel.Version?.TerminalMainVersion ?? string.Empty;
            _ = UpgradeAsync(request, upgradeCallback, isOnlineTrigger);
        }

        private async Task UpgradeAsync(BaseUpgradeRequest request, UpgradeCallback upgradeCallback, bool isOnlineTrigger)
        {
            try
            {
                // A transfer failure has already been reported through the callback, so the run
                // just stops.
                if (!_isOnlineOta && !await TransferAsync(request, upgradeCallback).ConfigureAwait(false))
                {
                    return;
                }

                var repositories = new DeviceControlRepositories(_deviceModel);
                // The repository follows the delivery mode: the online-OTA repository when the
                // device fetched the package itself, the plain OTA repository after a host
                // transfer.
                await SendUpgradeCommand(_isOnlineOta ? repositories.OtaUpgradeRespositoryForOnlineOta : repositories.OtaUpgradeRespository,
                    request, upgradeCallback, isOnlineTrigger).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                NLogHelper.LogError(LogModuleType.Device, $"{_deviceModel.Sn} 升级异常", e);
                // Any exception from transfer or command sending ends as UnknownFailed, with no
                // result detail.
                upgradeCallback(UpgradeState.UnknownFailed, null);
            }
        }

        /// <summary>
        /// 把升级包传到设备
        /// </summary>
        private async Task<bool> TransferAsync(BaseUpgradeRequest request, UpgradeCallback upgradeCallback)
        {
            if (string.IsNullOrEmpty(request.MD5) && _getMd5Task != null)
            {
                // The MD5 is filled in only once, and only when it is missing. A null result
                // becomes an empty string.
                request.MD5 = await _getMd5Task.ConfigureAwait(false) ?? string.Empty;
            }

            // Progress goes through ProgressReporter, so the callback sees Transferring only when
            // the percentage moves.
            var result = await new LocalUpgradeRepository(_deviceModel).UploadPackageAsync(request.LocalPath, request.UpgradeFileName,
                request.MD5, ProgressReporter(upgradeCallback, UpgradeState.Transferring)).ConfigureAwait(false);
            if (!result.IsSuccess)
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} 升级包传输失败 {result.Code} {result.Message}");
                upgradeCallback(UpgradeState.TransferFailed, new UpgradeFailedResult(result.Code, result.Message));
                return false;
            }

            upgradeCallback(UpgradeState.TransferCompleted, null);
            return true;
        }

        /// <summary>
        /// 上位机下载在线升级包到 LocalPath；已有同 MD5 的文件则不再下载
        /// </summary>
        private async Task<bool> DownloadAsync(OnlineUpgradeRequest request, UpgradeCallback upgradeCallback)
        {
            try
            {
                // An empty expected MD5 counts as a match in IsSameMd5, so any existing file at
                // LocalPath is then reused without a download.
                if (File.Exists(request.LocalPath) && IsSameMd5(request.LocalPath, request.MD5))
                {
                    return true;
                }

                // ResponseHeadersRead lets the body stream in chunks instead of being buffered
                // whole in memory.
                using (var response = await DownloadClient.GetAsync(request.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    // Falls back to request.Size when the server sends no Content-Length.
                    long total = response.Content.Headers.ContentLength ?? request.Size;
                    var report = ProgressReporter(upgradeCallback, UpgradeState.DownLoading);
                    await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    // File.Create overwrites whatever is already at LocalPath.
                    await using var target = File.Create(request.LocalPath);
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                        received += read;
                        report(received, total);
                    }
                }

                // The check runs after both streams are closed, so the whole file is hashed.
                if (IsSameMd5(request.LocalPath, request.MD5))
                {
                    return true;
                }

                NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} 升级包下载后 MD5 不符 {request.Url}");
                // On a mismatch the file stays on disk and the code is -1.
                upgradeCallback(UpgradeState.DownLoadFailed, new UpgradeFailedResult(-1, "md5 mismatch"));
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is TaskCanceledException)
            {
                // Only HTTP, I/O and cancellation errors are caught; an HttpClient timeout
                // surfaces as TaskCanceledException. Other exceptions propagate out of the task.
                NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} 升级包下载失败 {request.Url}: {e.Message}");
                upgradeCallback(UpgradeState.DownLoadFailed, new UpgradeFailedResult(-1, e.Message));
            }

            return false;
        }

        private static bool IsSameMd5(string path, string md5)
        {
            // An empty expected MD5 turns the check off. The comparison ignores case, so upper-
            // and lower-case hex digests match.
            return string.IsNullOrEmpty(md5) || string.Equals(FileManager.GetMD5WithFilePath(path), md5, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 按（已完成, 总量）报告 state 的进度，百分比变了才报
        /// </summary>
        private static Action<long, long> ProgressReporter(UpgradeCallback upgradeCallback, UpgradeState state)
        {
            // Starting at -1 lets the first report through. The variable is captured per reporter,
            // so the download and the transfer each track their own last value.
            long lastProgress = -1;
            return (current, total) =>
            {
                var progress = new TransferringResult(total, current);
                if (progress.Progress != lastProgress)
                {
                    lastProgress = progress.Progress;
                    upgradeCallback(state, progress);
                }
            };
        }

        /// <summary>
        /// 发送升级命令；设备接受后跟踪它的在线状态，再读取升级进度
        /// </summary>
        protected async Task SendUpgradeCommand(IUpgradeRepository upgradeRepository, BaseUpgradeRequest request,
            UpgradeCallback upgradeCallback, UpdateType updateType, bool isOnlineTrigger)
        {
            // For online requests the local-only options fall back to their defaults: Firmware
            // package type and both startup flags false.
            var localRequest = request as LocalUpgradeRequest;
            var command = new UpgradeCommand
            {
                FileName = request.UpgradeFileName,
                Md5 = request.MD5,
                Version = request.Version,
                Size = request.Size,
                Url = (request as OnlineUpgradeRequest)?.Url,
                IsSystemPackage = request.IsSystemPackage,
                UpdateType = updateType,
                PackageType = localRequest?.PackageType ?? PackageType.Firmware,
                StartupAfterInstalled = localRequest?.StartupAfterInstalled == true,
                StartupAfterBoot = localRequest?.StartupAfterBoot == true
            };
            var result = await upgradeRepository.StartUpgradeAsync(command).ConfigureAwait(false);
            if (!result.IsSuccess)
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} 升级命令失败 {result.Code} {result.Message}");
                // The failure state tells the OTA path apart by the _isOnlineOta value set in
                // Upgrade.
                upgradeCallback(_isOnlineOta ? UpgradeState.SendOtaUpgradeCommandFailed : UpgradeState.SendUpgradeCommandFailed,
                    new UpgradeFailedResult(result.Code, result.Message));
                return;
            }

            // 安卓应用安装后不重启；其余跟踪设备的重启，到升级结束为止
            if (command.PackageType != PackageType.Apk)
            {
                // The watch runs until _statusWatch is cancelled; that token belongs to this
                // executer.
                DeviceManager.Instance.WatchDeviceStatus(_deviceModel, _statusWatch.Token);
                // The original is captured first so the wrapper calls it instead of itself.
                var callback = upgradeCallback;
                upgradeCallback = (state, result) =>
                {
                    if (state.IsUpgradeComplete())
                    {
                        // Cancels on the first complete state, whether success or failure. A later
                        // complete state calls Cancel again, which has no further effect.
                        _statusWatch.Cancel();
                    }

                    callback(state, result);
                };
            }

            // isLocalUpgrade is !_isOnlineOta, so any package the host transferred counts as
            // local.
            GetUpgradeProgress(upgradeCallback, request.IsSystemPackage, request.Version, isOnlineTrigger, !_isOnlineOta);
        }

        #endregion

        #region 升级进度

        /// <summary>
        /// 读取设备的真实升级进度，直到安装完成（交给 onInstalled）或失败
        /// </summary>
        protected void StartOtaUpgradeStatePolling(IOtaUpgradeRespository repository, UpgradeCallback upgradeCallback, bool isSystemPackage,
            string version, bool isLocalUpgrade, bool isOnlineTrigger, Action<UpgradeCallback> onInstalled)
        {
            // This counter is shared by the closures across every poll. It resets on each good
            // read, so only MAX_STATE_READ_FAILURES bad reads in a row end polling: fail, fail,
            // ok, fail gives counts 1, 2, 0, 1 and polling continues.
            int readFailures = 0;

            // Each poll queues one read with UpgradeProgressCheck, which passes the result to
            // OnState.
            void Poll() => UpgradeProgressCheck.Instance.AddUpgradeProgressCheckTask(repository, OnState);

            void OnState(ResultData<OtaUpgradeState>? result)
            {
                // A failed result and a successful result with no data both count as a read
                // failure.
                var state = result?.IsSuccess == true ? result.Data : null;
                if (state == null)
                {
                    NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} 读取升级状态失败 {result?.Code} {result?.Message}");
                    if (++readFailures >= MAX_STATE_READ_FAILURES)
                    {
                        upgradeCallback(UpgradeState.GetOTAUpgradeStateFailed, new UpgradeFailedResult(result?.Code ?? -1, result?.Message));
                        // Returning here skips the reschedule, which ends the polling chain.
                        return;
                    }
                }
                else
                {
                    readFailures = 0;
                    // An unlisted state value matches no case, so it just leads to another poll.
                    switch (state.State)
                    {
                        case DEVICE_STATE_DOWNLOADING:
                            upgradeCallback(UpgradeState.DeviceDownloading, new UpgradeProgress(state.Progress));
                            break;
                        // Case order matters. The guarded case takes host-transferred packages
                        // first, and the unguarded case below takes device-downloaded packages,
                        // which are reported as OtaUpgrading.
                        case DEVICE_STATE_UPGRADING when isLocalUpgrade:
                            AnalysisUpgrading(upgradeCallback, new UpgradeProgress(state.Progress), UpgradeState.Upgrading);
                            break;
                        case DEVICE_STATE_UPGRADING:
                            AnalysisOnlineOtaUpgrading(upgradeCallback, new UpgradeProgress(state.Progress), UpgradeState.Upgrading);
                            break;
                        case DEVICE_STATE_INSTALLED:
                            NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} 安装完成 {version} isSystemPackage={isSystemPackage}");
                            // Polling stops here; onInstalled receives the callback and decides
                            // what follows.
                            onInstalled(upgradeCallback);
                            return;
                        case DEVICE_STATE_FAILED:
                            upgradeCallback(UpgradeState.UpgradeFail, new UpgradeFailedResult(state.ErrorCode, state.Description));
                            return;
                    }
                }

                // The next poll is scheduled after StatePollInterval on the thread pool instead of
                // in a loop, so no thread waits between reads. Each return above ends the chain.
                _ = Task.Delay(StatePollInterval).ContinueWith(_ => Poll(), TaskScheduler.Default);
            }

            // The first read is queued at once, without a delay.
            Poll();
        }

        /// <summary>
        /// 报告安装进度
        /// </summary>
        protected void AnalysisUpgrading(UpgradeCallback upgradeCallback, UpgradeProgress upgradeProgress, UpgradeState upgradeState)
        {
            upgradeCallback(upgradeState, upgradeProgress);
        }

        /// <summary>
        /// 报告在线触发的安装进度：安装中报为 OtaUpgrading
        /// </summary>
        protected void AnalysisOnlineOtaUpgrading(UpgradeCallback upgradeCallback, UpgradeProgress upgradeProgress, UpgradeState upgradeState)
        {
            // Only Upgrading is renamed; any other state passes through unchanged.
            AnalysisUpgrading(upgradeCallback, upgradeProgress, upgradeState == UpgradeState.Upgrading ? UpgradeState.OtaUpgrading : upgradeState);
        }

        #endregion
    }
}
