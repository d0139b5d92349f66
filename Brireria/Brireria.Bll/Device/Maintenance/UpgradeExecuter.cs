/*
 * Runs the device-side part of a product upgrade and decides its outcome. CheckIsCanUpgrade gates
 * an upgrade on product, version and description checks. OnUpgrade hands the request to the base
 * Upgrade flow, and the overrides here supply the command type and the progress handling.
 * GetUpgradeProgress either polls the real OTA state or reports a simulated progress once a
 * second. In both cases it subscribes to this device's status-change messages and starts a timeout
 * loop. The outcome is decided by an Offline status followed by Online or OnlineLogged plus a
 * version check, and the shared flags _isUploading and _isUpProgress let that decision stop the
 * timeout loop and the simulated progress.
 */
using Base.MessageCenter;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Product;
using Brireria.Bll.Model.Upgrade;
using brireria.Core.Device;
using Brireria.Core.Device.Control.Upgrade;
using Brireria.Core.Device.Control.Upgrade.Local;
using Brireria.Core.Device.Control.Upgrade.Online;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.Upgrade;
using System.Windows.Threading;

namespace Brireria.Bll.Device.Maintenance
{
    #region 产品升级执行器
    /// <summary>
    /// 执行产品升级的执行器类
    /// </summary>
    public class UpgradeExecuter : AbsUpgradeExecuter
    {
        /// <summary>
        /// Used instead of UPGRADE_TIMEOUT only on the simulated-progress path, and only when the
        /// upgrade is an online OTA (online trigger, not local).
        /// </summary>
        private const int ARTIFICIAL_OTA_UPGRADE_TIMEOUT = 1800; //在线ota升级超时为1800秒

        /// <summary>
        /// When true, each tick of the timeout loop also reports a simulated progress step. It is
        /// false on the real-progress path and is cleared once the device goes offline for the
        /// restart.
        /// </summary>
        private bool _isUpProgress; //升级进度是否为真实
        /// <summary>
        /// Keeps the timeout loop in ReportUpgradeTimeoutAsync running. Unsubscribe clears it when
        /// an outcome is decided, which ends the loop within about a second.
        /// </summary>
        private bool _isUploading; //是否正在升级状态中
        /// <summary>
        /// The status-change handler from the latest CheckUpgradeIsSuccess call, kept so
        /// Unsubscribe can remove it. A later call replaces it.
        /// </summary>
        private EventHandler<MessageEventArgs>? _eventHandler;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <param name="getMd5Task"></param>
        public UpgradeExecuter(DeviceModel deviceModel,Task<string>? getMd5Task = null) : base(deviceModel, getMd5Task)
        {
        }

        #region 检查执行条件
        /// <summary>
        /// 检查是否可以升级
        /// </summary>
        /// <param name="version">升级版本</param>
        /// <param name="descriptionInfo">升级信息</param>
        /// <param name="isSystem">是否是系统升级包</param>
        /// <returns>CheckIsCanUpgradeResult</returns>
        public async Task<CheckIsCanUpgradeResult> CheckIsCanUpgrade(string version, string descriptionInfo, bool isSystem, List<string> supportProducts)
        {
            // The checks run in the order product, version, then Verification, and the first
            // failing one decides the result, so Verification is awaited only when the first two
            // pass.
            if(!CheckProduct(supportProducts))
            {
                return CheckIsCanUpgradeResult.ProductNotSupported;
            }
            // 先比较版本号是否大于设备当前版本号
            if (!CheckVersion(version, isSystem))
            {
                return CheckIsCanUpgradeResult.VersionLower;
            }
            return await Verification(descriptionInfo);
        }

        /// <summary>
        /// 升级到指定版本
        /// </summary>
        /// <param name="baseUpgradeRequest">升级请求参数</param>
        /// <param name="upgradeCallback">升级结果回调</param>
        public override void OnUpgrade(BaseUpgradeRequest baseUpgradeRequest, UpgradeCallback upgradeCallback)
        {
            // Both trailing flags are passed to the base Upgrade flow as false.
            Upgrade(baseUpgradeRequest, upgradeCallback, false, false);
        }

        /// <summary>
        /// 发送升级的指令
        /// </summary>
        /// <param name="upgradeRepository"></param>
        /// <param name="localUpgradeRequest"></param>
        /// <param name="upgradeCallback"></param>
        protected override async Task SendUpgradeCommand(IUpgradeRepository upgradeRepository,
            BaseUpgradeRequest localUpgradeRequest ,UpgradeCallback upgradeCallback, bool isOnlineTrigger = false)
        {
            // 发送升级指令
            await SendUpgradeCommand(upgradeRepository, localUpgradeRequest, upgradeCallback,UpdateType.OnlyConfiguration, isOnlineTrigger);
        }

        #endregion

        #region 获取升级进度

        /// <summary>
        /// 获取升级进度
        /// </summary>
        /// <param name="upgradeCallback">升级进度回调</param>
        /// <param name="isSystemPackage">是否是系统升级包</param>
        /// <param name="version">升级的版本</param>
        protected override void GetUpgradeProgress(UpgradeCallback upgradeCallback, bool isSystemPackage, string version, bool isOnlineTrigger = false, bool isLocalUpgrade = true)
        {
            // Example: an online-triggered upgrade with isLocalUpgrade false gives true. A local
            // upgrade is never treated as online OTA, whatever the trigger.
            bool isOnlineOta = isOnlineTrigger && !isLocalUpgrade; // 是在线触发且设备未连接云平台，才获取否是在线ota
            //特定设备且是系统升级包，获取真实升级进度
            if (_deviceModel.SFConfig != null && isSystemPackage &&
                (_deviceModel.SFConfig.ConfigInfo.UpgProgressForOffline || (isOnlineOta && _deviceModel.SFConfig.ConfigInfo.UpgradeForOta)))
            {
                // Reached only for system packages on devices with an SFConfig that allows real
                // progress: always when UpgProgressForOffline is set, and for online OTA only when
                // UpgradeForOta is also set.
                var repository = new DeviceControlRepositories(_deviceModel);
                // Local upgrades poll through OtaUpgradeRespository and online OTA through the
                // OnlineOta variant. The 'as' cast yields null when the chosen property is not an
                // IOtaUpgradeRespository.
                var resposity = (isLocalUpgrade? repository.OtaUpgradeRespository: repository.OtaUpgradeRespositoryForOnlineOta) as IOtaUpgradeRespository;
                if (resposity == null)
                {
                    NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} GetLocalUpgradeProgress OtaUpgradeRespository 为空 isLocalUpgrade={isLocalUpgrade}");
                    // Without a repository there is nothing to poll, so the upgrade is reported as
                    // an unknown failure, and no status subscription or timeout loop is started.
                    upgradeCallback(UpgradeState.UnknownFailed, (UpgradeProgress?)null);
                    return;
                }
                // On this path the success and timeout checks are started through the callback
                // given to StartOtaUpgradeStatePolling. The timeout loop runs with isUpProgress
                // false, so no simulated steps are mixed with the real ones.
                NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} 获取真实OTA进度 UpgProgressForOffline={_deviceModel.SFConfig.ConfigInfo.UpgProgressForOffline} isOnlineOta={isOnlineOta}");
                //开始任务查询升级状态
                StartOtaUpgradeStatePolling(resposity, upgradeCallback, isSystemPackage, version, isLocalUpgrade, isOnlineTrigger, cb =>
                {
                    //判断是否升级成功
                    CheckUpgradeIsSuccess(cb, isSystemPackage, version);
                    //判断是否超时
                    CheckIsTimeOut(cb, isSystemPackage, false, isOnlineTrigger, UPGRADE_TIMEOUT);
                });
                // Returning here keeps the simulated-progress path below from also running.
                return;
            }
            //其他设备，获取人造升级进度
            NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} 不支持获取进度，人造进度");
            //获取登录事件
            CheckUpgradeIsSuccess(upgradeCallback, isSystemPackage, version);
            // Example: an online OTA waits up to 1800 one-second ticks, and any other upgrade on
            // this path uses UPGRADE_TIMEOUT.
            int timeout = isOnlineOta? ARTIFICIAL_OTA_UPGRADE_TIMEOUT: UPGRADE_TIMEOUT;
            //超时判断
            CheckIsTimeOut(upgradeCallback, isSystemPackage, true, isOnlineTrigger, timeout);
        }

        /// <summary>
        /// 是否超时检测
        /// </summary>
        /// <param name="upgradeCallback"></param>
        /// <param name="isSystemPackage"></param>
        /// <param name="isUpProgress">是否监测升级进度</param>
        /// <returns></returns>
        private void CheckIsTimeOut(UpgradeCallback upgradeCallback, bool isSystemPackage, bool isUpProgress,
            bool isOnlineTrigger = false, int timeoutSeconds = 1200)
        {
            // Both flags are set before the loop is started, so its first tick already sees them.
            _isUpProgress = isUpProgress;
            _isUploading = true; //开始升级超时检测任务
            NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} 开始升级超时检测 timeoutSeconds {timeoutSeconds} isUpProgress {isUpProgress} isOnlineTrigger {isOnlineTrigger}");
            // The returned task is not awaited, so this method returns at once and the loop runs
            // in the background, one tick per second.
            ReportUpgradeTimeoutAsync(upgradeCallback, isSystemPackage, isOnlineTrigger, timeoutSeconds);
        }

        /// <summary>
        /// 人造升级进度检测是否超时
        /// </summary>
        /// <param name="upgradeCallback"></param>
        /// <param name="isSystemPackage"></param>
        /// <returns></returns>
        private async Task ReportUpgradeTimeoutAsync(UpgradeCallback upgradeCallback, bool isSystemPackage, bool isOnlineTrigger,
            int timeoutSeconds)
        {
            // The simulated total is SYSTEM_TIME steps for a system package and 60 otherwise.
            // Progress advances one step per second until it reaches the 95% cap.
            long totalProgress = isSystemPackage ? SYSTEM_TIME : 60; // 这里按照实际的上传进度模拟
            
            long currentProgress = 0;
            long timeOutProgress = 0;
            // Each pass is one second, and timeOutProgress counts the elapsed ticks, so
            // timeoutSeconds is the limit in seconds.
            while (_isUploading && timeOutProgress < timeoutSeconds)
            {
                ReportUpProgress(upgradeCallback, ref currentProgress, totalProgress, isOnlineTrigger);
                timeOutProgress++;
                await Task.Delay(1000).ConfigureAwait(false);
            }
            NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} 升级超时检测结果 timeOutProgress {timeOutProgress} timeoutSeconds {timeoutSeconds} _isUploading {_isUploading}");
            // Failure is reported only when the loop used every tick. If Unsubscribe cleared
            // _isUploading first, the count stays below the limit and nothing is reported here.
            if (timeOutProgress == timeoutSeconds)
            {
                //超时
                Unsubscribe();
                upgradeCallback(UpgradeState.UpgradeFailed,null);
            }
        }

        /// <summary>
        /// 上报升级进度
        /// </summary>
        /// <param name="upgradeCallback"></param>
        /// <param name="currentProgress"></param>
        /// <param name="totalProgress"></param>
        private void ReportUpProgress(UpgradeCallback upgradeCallback,ref long currentProgress,long totalProgress,bool isOnlineTrigger = false)
        {
            if (_isUpProgress)
            {
                // The double cast avoids integer division. Example with a total of 60: at 56 the
                // ratio is about 0.93, so progress moves to 57. At 57 the ratio is 0.95, so it
                // stays there and the simulated progress holds below completion until the real
                // outcome arrives.
                if ((double)currentProgress / totalProgress < 0.95)
                    currentProgress += 1;
                var upgradeProgress = new TransferringResult(totalProgress, currentProgress);
                // Online-triggered upgrades go through the online OTA analysis and the others
                // through the regular one, both with the state Upgrading.
                if(isOnlineTrigger)
                {
                    AnalysisOnlineOtaUpgrading(upgradeCallback, upgradeProgress, UpgradeState.Upgrading);
                }
                else
                {
                    AnalysisUpgrading(upgradeCallback, upgradeProgress, UpgradeState.Upgrading);
                }
            }
        }
        #endregion

        #region 判断升级是否成功

        /// <summary>
        /// 获取消息类型
        /// </summary>
        private string DeviceStatusChangedMessageType => $"DeviceStatusChanged{_deviceModel.Sn}";

        /// <summary>
        /// 取消订阅登录事件
        /// </summary>
        private void Unsubscribe()
        {
            // Clearing this first stops the timeout loop and any further progress ticks, whether
            // the outcome was success, failure or timeout.
            _isUploading = false;  //结束升级超时检测任务
            NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} 升级中状态变更，不再继续检测是否升级超时");
            // Only the handler stored by the latest CheckUpgradeIsSuccess call is removed.
            if(_eventHandler != null) MessageCenter.Instance.Unsubscribe(DeviceStatusChangedMessageType, _eventHandler);
        }

        /// <summary>
        /// 检测升级是否成功
        /// </summary>
        private void CheckUpgradeIsSuccess(UpgradeCallback upgradeCallback,bool isSystemPackage,string version)
        {
            NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} CheckUpgradeIsSuccess start");
            // Seed for the chain: the first status event is judged as if the device had not yet
            // gone offline.
            Task<bool> previousCheck = Task.FromResult(false);
            _eventHandler = (sender, message) =>
            {
                object? data = message.Data;
                if (data is DeviceModel device)
                {
                    // Each event is judged after the one before it, with the isOffline that one
                    // returned. The first Offline event sets it, so later Online or OnlineLogged
                    // events, even one that comes within the second after Offline, are judged as a
                    // return from the upgrade restart.
                    var previous = previousCheck;
                    previousCheck = Task.Run(async () => await CheckUpgradeIsSuccessByLoginAsync(device, upgradeCallback, isSystemPackage, await previous.ConfigureAwait(false), version).ConfigureAwait(false));
                }
            };

            // The message type includes the device serial number, so only status changes of this
            // device reach the handler.
            MessageCenter.Instance.Subscribe(DeviceStatusChangedMessageType, _eventHandler);
        }

        /// <summary>
        /// Returns the isOffline value the next event should use: true once an Offline status has
        /// been seen, otherwise the value passed in.
        /// </summary>
        private async Task<bool> CheckUpgradeIsSuccessByLoginAsync(DeviceModel device, UpgradeCallback upgradeCallback, bool isSystemPackage, bool isOffline, string version)
        {
            //升级导致设备离线
            if (!isOffline && device.Status == DeviceStatus.Offline)
            {
                // Remembering the offline state lets a later Online or OnlineLogged event be
                // treated as the device coming back from the upgrade.
                isOffline = true;
                _isUpProgress = false;
                NLogHelper.LogInfo(LogModuleType.Device, $"{device.Sn} 设备离线 状态改变为：{device.Status} 自动登录：{device.AutoLogin}");
                // Full progress is reported first, then the Restarting state after one second, and
                // the device action is set to Restart.
                upgradeCallback(UpgradeState.Upgrading, new UpgradeProgress(TOTAL_PROGRESS));
                await Task.Delay(1000).ConfigureAwait(false);
                upgradeCallback(UpgradeState.Restarting, null);
                //升级导致设备离线 强行更改状态为重启中
                DeviceManager.Instance.UpdateDeviceAction(_deviceModel.Sn, DeviceAction.Restart);
            }
            //升级导致设备离线 设备状态为上线 判断升级是否成功
            else if (isOffline && device.Status == DeviceStatus.Online && !device.AutoLogin)
            {
                NLogHelper.LogInfo(LogModuleType.Device, device.Sn + " 设备离线在上线 CheckAndAutoLogin start");
                // Online without auto-login means the device is reachable but not logged in, so a
                // login is attempted first and the outcome is decided in its callback. Both
                // success and failure end the subscription.
                AutoLoginHelper.Instance.CheckAndAutoLogin(device, false,loginSuccess =>
                {
                    NLogHelper.LogInfo(LogModuleType.Device,
                        $"{device.Sn} 设备离线在上线 CheckAndAutoLogin end TcpPort:{device.TcpPort} AutoLogin:{device.AutoLogin} loginSuccess:{loginSuccess}");
                    if (loginSuccess && CheckVersoin(device.Version, isSystemPackage, version))
                    {
                        upgradeCallback(UpgradeState.UpgradeSuccessed,null);
                    }
                    else
                    {
                        upgradeCallback(UpgradeState.UpgradeFailed, null);
                    }
                    //取消订阅
                    Unsubscribe();
                }, "upgrade");
            }
            else if (isOffline && device.Status == DeviceStatus.OnlineLogged)
            {
                // OnlineLogged means the device is already logged in again, so the version check
                // runs directly.
                NLogHelper.LogInfo(LogModuleType.Device, $"{device.Sn} 设备离线在上线（自动登录） OnlineLogged 自动登录：{device.AutoLogin}");
                //自动登录成功 判断升级是否成功
                if (CheckVersoin(device.Version, isSystemPackage, version)) 
                {
                    upgradeCallback(UpgradeState.UpgradeSuccessed, null);
                }
                else
                {
                    upgradeCallback(UpgradeState.UpgradeFailed, null);
                }
                //取消订阅
                Unsubscribe();
            }
            else
            {
                // Any other status, such as Online before any Offline was seen, is only logged and
                // does not decide the outcome.
                NLogHelper.LogInfo(LogModuleType.Device, $"{device.Sn} 其他情况," +
                    $"状态改变为：{device.Status} 自动登录：{device.AutoLogin} 是否离线过：{isOffline}");
            }
            return isOffline;

        }
        /// <summary>
        /// 检测版本是升级是否成功
        /// </summary>
        /// <param name="version">version</param>
        /// <param name="isSystemPackage">是否是系统升级包</param>
        /// <param name="versionStr">升级时输入的版本</param>
        /// <returns></returns>
        private bool CheckVersoin(FirmwareVersionInfo? version, bool isSystemPackage, string versionStr)
        {
            // Without version info the upgrade counts as failed.
            if(version == null)
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} 版本为空，无法判断升级是否成功");
                return false;
            }
            NLogHelper.LogInfo(LogModuleType.Device, $"{_deviceModel.Sn} 新上线设备版本：{version.SystemVersion} {version.TerminalMainVersion} 升级时设备版本：{_systemVersion} {_mainVersion} 升级目标版本：{versionStr}");
            if (isSystemPackage)
            {
                // For a system package both strings are split on 'V' and must give exactly two
                // parts with equal second parts. Example: 'X_V1.2.0' and 'V1.2.0' give
                // ['X_','1.2.0'] and ['','1.2.0'], which match. A string with no V or with two V's
                // fails.
                var h5Version = version.SystemVersion.Split("V");
                var uVersion = versionStr.Split("V");
                return h5Version.Length == 2 && uVersion.Length == 2 && h5Version[1] == uVersion[1];
            }
            else
            {
                // Other packages succeed when the main version equals the target, or when it
                // simply differs from the _mainVersion value held by this executer.
                return version.TerminalMainVersion == versionStr || version.TerminalMainVersion != _mainVersion;
            }
        }
        #endregion

    }
    #endregion
}
