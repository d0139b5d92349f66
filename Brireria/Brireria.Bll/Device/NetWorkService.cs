/*
 * Holds one device's network repository behind a process-wide singleton, forwards Ethernet, Wi‑Fi,
 * AP, GPS and network-detection requests to it, and assembles a 4G status report from a chain of
 * asynchronous reads. SetDeviceModel must run first. Until it gets a non-null model, the plain
 * forwarding methods do nothing and never call back, while the 4G and setter methods answer with a
 * failure value. The 4G read runs as nested callbacks: module present, module state, module info,
 * device key, configuration, APN list, flight mode, SIM mode, then live network status. Each step
 * hands its data to the next, and any failed step ends the chain with a status and usually a null
 * payload. DeviceModel and _netWorkRepository are the only shared state, and SetDeviceModel
 * replaces both together.
 */
using Brireria.Bll.Model.FourG;
using brireria.Core.Device;
using brireria.Core.Device.Control.NetWork;
using Brireria.Core.Device.Control.NetWork.model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using System.Collections.ObjectModel;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;

namespace Brireria.Bll.Device
{
    /// <summary>
    /// 网络设备信息
    /// </summary>
    public class NetWorkService
    {
        #region  属性和字段

        /// <summary>
        /// Created eagerly when the type is initialized, so Instance never returns null and every
        /// caller shares the same device selection.
        /// </summary>
        private static readonly NetWorkService _instance = new NetWorkService();

        /// <summary>
        /// Null until SetDeviceModel receives a non-null model, and null again after it receives
        /// null. Methods that use it with ?. do nothing at all while it is null, including never
        /// invoking their callback.
        /// </summary>
        private INetWorkRepository _netWorkRepository;

        /// <summary>
        /// 设备模型
        /// </summary>
        public DeviceModel DeviceModel { get; set; }

        #endregion 属性和字段

        /// <summary>
        /// 私有构造函数防止外部被构造
        /// </summary>
        private NetWorkService()
        {
        }

        /// <summary>
        /// 单例实例
        /// </summary>
        public static NetWorkService Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// 更新设备模型
        /// </summary>
        /// <param name="deviceModel"></param>
        public void SetDeviceModel(DeviceModel deviceModel)
        {
            // 空值判断，防止 Bll 方法在未配置设备前调用时抛出异常
            if (deviceModel != null)
            {
                // AliasName is read here, so it must be available whenever a non-null model is
                // passed.
                NLogHelper.LogInfo($"设置网络中设备：{deviceModel.AliasName}");

                DeviceModel = deviceModel;
                // A new DeviceControlRepositories is built on every call, so a previously held
                // repository is dropped rather than reused. Only its NetWorkRepository is kept; if
                // that property is null, the service acts as uninitialized even though DeviceModel
                // is set.
                DeviceControlRepositories deviceControlRepositories = new DeviceControlRepositories(DeviceModel);
                this._netWorkRepository = deviceControlRepositories.NetWorkRepository;
            }
            else
            {
                // 传入 null 则重置为未初始化状态
                DeviceModel = null;
                // Clearing both fields keeps the 4G methods' null check in step with DeviceModel.
                // Their log lines then print an empty serial number through DeviceModel?.Sn.
                this._netWorkRepository = null;
            }
        }

        public void SetEthernetInfo(EthernetListData ethernetCfgList, Action<ResultData<brireria.Core.Device.Control.NetWork.EthernetListData>>? onResult)
        {
            // Like the other plain forwarders, this does nothing when no repository is set. A
            // caller waiting on onResult should not rely on it being called.
            this._netWorkRepository?.SetNetworkConfiguration(ethernetCfgList, onResult);
        }

        public void GetEthernetInfo(Action<ResultData<brireria.Core.Device.Control.NetWork.EthernetListData>>? onResult)
        {
            this._netWorkRepository?.GetNetworkConfiguration(onResult);
        }

        public void GetWifiApAccount(Action<ResultData<WifiApDescription>>? onResult)
        {
            this._netWorkRepository?.GetWifiApAccount(onResult);
        }

        public void SetWifiApAccount(WifiApDescription wifiApDescription, Action<ResultData<object>>? onResult)
        {
            // The setter maps to the repository's ModifyWifiApAccount. The callback carries an
            // untyped payload rather than the account.
            this._netWorkRepository?.ModifyWifiApAccount(wifiApDescription, onResult);
        }

        /// <summary>
        /// 获取Ap的通电和掉电模式
        /// </summary>
        /// <param name="onResult"></param>
        public void GetApPowerInfo(Action<ResultData<ApPowerInfo>>? onResult)
        {
            this._netWorkRepository?.GetApPowerInfo(onResult);
        }

        /// <summary>
        /// 设置Ap的通电和掉电模式
        /// </summary>
        /// <param name="apPowerInfo"></param>
        /// <param name="onResult"></param>
        public void SetApPowerInfo(ApPowerInfo apPowerInfo, Action<ResultData<object>>? onResult)
        {
            this._netWorkRepository?.SetApPowerInfo(apPowerInfo, onResult);
        }

        /// <summary>
        /// 获取Ap状态
        /// </summary>
        /// <param name="onResult"></param>
        public void GetApStatu(Action<ResultData<APStatu>>? onResult)
        {
            this._netWorkRepository?.GetApStatu(onResult);
        }

        /// <summary>
        /// 设置Ap状态
        /// </summary>
        /// <param name="ApStatu"></param>
        /// <param name="onResult"></param>
        public void SetApStatu(APStatu ApStatu, Action<ResultData<APStatu>>? onResult)
        {
            // The device's reply to a set is delivered as an APStatu, so the caller can read back
            // the state that was applied.
            this._netWorkRepository?.SetApStatu(ApStatu, onResult);
        }

        /// <summary>
        /// 获取Ap墙插接口
        /// </summary>
        /// <param name="onResult"></param>
        public void GetApWallStatu(Action<ResultData<ApWallStatu>>? onResult)
        {
            this._netWorkRepository?.GetApWallStatu(onResult);
        }

        /// <summary>
        /// 设置Ap墙插接口
        /// </summary>
        /// <param name="ApWallStatu"></param>
        /// <param name="onResult"></param>
        public void SetApWallStatu(ApWallStatu ApWallStatu, Action<ResultData<ApWallStatu>>? onResult)
        {
            this._netWorkRepository?.SetApWallStatu(ApWallStatu, onResult);
        }

        /// <summary>
        /// 获取频道列表
        /// </summary>
        /// <param name="onResult"></param>
        public void GetChannelList(Action<ResultData<Core.Device.Control.NetWork.model.ChannelList>>? onResult)
        {
            this._netWorkRepository?.GetChannelList(onResult);
        }


        /// <summary>
        /// 获取模块是否安装
        /// 包含Ap和4G
        /// </summary>
        /// <param name="onResult"></param>
        public void GetWifiModuleExisted(Action<ResultData<HardwareExisted>>? onResult)
        {
            // A null repository drops this request silently. GetHardwareExisted, used by the 4G
            // chain, is a separate repository call.
            this._netWorkRepository?.GetWifiModuleExisted(onResult);
        }


        /// <summary>
        /// 获取4G的各种信息
        /// </summary>
        /// <param name="getFourGInfoAction"></param>
        public void GetFourGInfo(Action<Bll.Model.FourG.MobileNetworkStatus, GetFourGInfoBaseResult?> getFourGInfoAction)
        {
            // Unlike the plain forwarders, the 4G path always answers. Without a repository it
            // reports ReadFailed with a null payload.
            if (this._netWorkRepository == null)
            {
                NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} GetFourGInfo: _netWorkRepository == null");
                getFourGInfoAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.ReadFailed, null);
                return;
            }
            // The repository is passed down as a parameter, so every step of the chain talks to
            // the same instance even if SetDeviceModel swaps it mid-flight. DeviceModel, however,
            // is read fresh inside each callback.
            GetHardwareExisted(this._netWorkRepository, getFourGInfoAction);
        }

        /// <summary>
        /// 获取4G的硬件是否正常
        /// </summary>
        /// <param name="netWorkRepository"></param>
        /// <param name="getFourGInfoAction"></param>
        private void GetHardwareExisted(INetWorkRepository netWorkRepository, Action<Bll.Model.FourG.MobileNetworkStatus, GetFourGInfoBaseResult?> getFourGInfoAction)
        {
            // Step 1. A reply with IsSuccess false and a successful reply with null Data are both
            // treated as a read failure.
            netWorkRepository.GetHardwareExisted((result) =>
            {
                if (result.IsSuccess && result.Data != null)
                {
                    if (result.Data.IsExisted)
                    {
                        // Only an installed module moves on to the state check.
                        GetHardwareState(netWorkRepository, getFourGInfoAction);
                    }
                    else
                    {
                        NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} 模块未安装");
                        // The read succeeded but the module is absent. This is reported as
                        // ModuleNotInstalled, not ReadFailed, so callers can tell "no hardware"
                        // from "could not ask".
                        getFourGInfoAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.ModuleNotInstalled, null);
                    }
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} GetHardwareExisted failed {result.Code} {result.OriginalData} {result.OriginalMessage}");
                    getFourGInfoAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.ReadFailed, null);
                }
            });
        }

        private void GetHardwareState(INetWorkRepository netWorkRepository, Action<Bll.Model.FourG.MobileNetworkStatus, GetFourGInfoBaseResult?> getFourGInfoAction)
        {
            // Step 2. A successful read with State false ends the chain as ModuleAbnormality. A
            // failed or empty read gives ReadFailed.
            netWorkRepository.GetHardwareState((result) =>
            {
                if (result.IsSuccess && result.Data != null)
                {
                    if (result.Data.State)
                    {
                        GetMobileNetInfo(netWorkRepository, getFourGInfoAction);
                    }
                    else
                    {
                        NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} 模块异常");
                        getFourGInfoAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.ModuleAbnormality, null);
                    }
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} GetHardwareState error {result.Code} {result.OriginalData} {result.OriginalMessage}");
                    getFourGInfoAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.ReadFailed, null);
                }
            });
        }


        private void GetMobileNetInfo(INetWorkRepository netWorkRepository, Action<Bll.Model.FourG.MobileNetworkStatus,GetFourGInfoBaseResult?> getFourGInfoAction)
        {
            // Step 3. Only ModuleType and IMEI are carried forward; they become part of the module
            // info built after the key is read.
            netWorkRepository.GetMobileNetInfo((result) =>
            {
                if (result.IsSuccess && result.Data != null)
                {
                    GetDeviceKeyInfo(netWorkRepository, getFourGInfoAction,result.Data.ModuleType,result.Data.IMEI);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} GetMobileNetInfo error {result.Code} {result.OriginalData} {result.OriginalMessage}");
                    getFourGInfoAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.ReadFailed, null);
                }
            });
        }

        private void GetDeviceKeyInfo(INetWorkRepository netWorkRepository, Action<Bll.Model.FourG.MobileNetworkStatus, GetFourGInfoBaseResult?> getFourGInfoAction,string type,string mobileImei)
        {
            // Step 4. The device key is merged with the type and IMEI from step 3 into one
            // MobileNetworkModuleInfo object, which is reused by every later result.
            netWorkRepository.GetDeviceKeyInfo((result) =>
            {
                if (result.IsSuccess && result.Data != null)
                {
                    // AliasName is taken from whatever DeviceModel is current when this callback
                    // runs, and is null if no model is set.
                    MobileNetworkModuleInfo mobileNetworkModuleInfo = new(type, mobileImei, DeviceModel?.AliasName)
                    {
                        DeviceKey = result.Data.DeviceKey
                    };
                    GetCongfiguation(netWorkRepository, getFourGInfoAction, mobileNetworkModuleInfo);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} GetDeviceKeyInfo error {result.Code} {result.OriginalData} {result.OriginalMessage}");
                    getFourGInfoAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.ReadFailed, null);
                }
            });
        }
        private void GetCongfiguation(INetWorkRepository netWorkRepository, Action<Bll.Model.FourG.MobileNetworkStatus, GetFourGInfoBaseResult?> getFourGInfoAction,MobileNetworkModuleInfo mobileNetworkModuleInfo)
        {
            // Step 5. This is the only step with a second, partial outcome besides success and
            // ReadFailed.
            netWorkRepository.GetCongfiguation((result) =>
            {
                if(result.IsSuccess && result.Data != null)
                {
                    GetAPNInfo(netWorkRepository, getFourGInfoAction, mobileNetworkModuleInfo, result.Data);
                    // The return is required. Without it, a successful read would fall through
                    // into the error branches and the caller would be notified twice.
                    return;
                }
                // Code 19 means the module answered but the SIM is not recognized. The caller then
                // gets SimCardNotRecognized plus the module info gathered so far, not null. For
                // example, Code 19 yields SimCardNotRecognized with model, IMEI and key filled in;
                // Code 5 yields ReadFailed with null.
                if (result.Code == SIM_CARD_NOT_RECOGNIZED)
                {
                    NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} GetCongfiguation SIM_CARD_NOT_RECOGNIZED {result.Code} {result.OriginalData} {result.OriginalMessage}");
                    SimCardNotRecognizedResult simCardNotRecognizedResult = new SimCardNotRecognizedResult(mobileNetworkModuleInfo);
                    getFourGInfoAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.SimCardNotRecognized, simCardNotRecognizedResult);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} GetCongfiguation error {result.Code} {result.OriginalData} {result.OriginalMessage}");
                    getFourGInfoAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.ReadFailed, null);
                }
            });
        }

        private void GetAPNInfo(INetWorkRepository netWorkRepository, Action<Bll.Model.FourG.MobileNetworkStatus, GetFourGInfoBaseResult?> getFourGInfoAction, MobileNetworkModuleInfo mobileNetworkModuleInfo, MobileNetworkConfiguration mobileNetworkConfiguration)
        {
            // Step 6. Only the APN list is kept from this reply; it travels on with the module
            // info and configuration.
            netWorkRepository.GetAPNInfo((result) =>
            {
                if (result.IsSuccess && result.Data != null)
                {
                    GetFligthMode(netWorkRepository, getFourGInfoAction, mobileNetworkModuleInfo, mobileNetworkConfiguration, result.Data.ApnList);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} GetAPNInfo error {result.Code} {result.OriginalData} {result.OriginalMessage}");
                    getFourGInfoAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.ReadFailed, null);
                }
            });
        }

        private void GetFligthMode(INetWorkRepository netWorkRepository, Action<Bll.Model.FourG.MobileNetworkStatus, GetFourGInfoBaseResult?> getFourGInfoAction, MobileNetworkModuleInfo mobileNetworkModuleInfo, MobileNetworkConfiguration mobileNetworkConfiguration, List<ApnInfo> apnInfos)
        {
            // Step 7. The FlightMode object is carried forward whole, and its FlightModeEnable is
            // used when the config info is built.
            netWorkRepository.GetFligthMode((result) =>
            {
                if (result.IsSuccess && result.Data != null)
                {
                    GetSoftSimModeInfo(netWorkRepository, getFourGInfoAction, mobileNetworkModuleInfo, mobileNetworkConfiguration, apnInfos, result.Data);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} GetFligthMode error {result.Code} {result.OriginalData} {result.OriginalMessage}");
                    getFourGInfoAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.ReadFailed, null);
                }
            });
        }

        private void GetSoftSimModeInfo(INetWorkRepository netWorkRepository, Action<Bll.Model.FourG.MobileNetworkStatus, GetFourGInfoBaseResult?> getFourGInfoAction, MobileNetworkModuleInfo mobileNetworkModuleInfo, MobileNetworkConfiguration mobileNetworkConfiguration, List<ApnInfo> apnInfos, FlightMode flightMode)
        {
            // Step 8. The outer reply (res) supplies only IsEntitySim. The nested reply (result)
            // below supplies the live network state, and both must succeed before anything is
            // returned.
            netWorkRepository.GetSoftSimModeInfo((res) =>
            {
                if (res.IsSuccess && res.Data != null)
                {
                    // Step 9 is nested in step 8 rather than split into its own method. A failure
                    // at either level still produces exactly one ReadFailed callback.
                    netWorkRepository.GetMobileNetStatus((result) =>
                    {
                        if (result.IsSuccess && result.Data != null)
                        {
                            // Combines flight mode, the data, level and roaming fields of
                            // BasicConfiguration, and a fresh ObservableCollection copied from the
                            // APN list, so the config info holds its own collection.
                            MobileNetworkConfigInfo mobileNetworkConfigInfo = new MobileNetworkConfigInfo(flightMode.FlightModeEnable, mobileNetworkConfiguration.BasicConfiguration.MobleDataEnable, mobileNetworkConfiguration.BasicConfiguration.SingleLevel, mobileNetworkConfiguration.BasicConfiguration.DataRoamingEnable, new ObservableCollection<ApnInfo>(apnInfos));
                            AllInfoResult allInfoResult = new AllInfoResult(mobileNetworkModuleInfo, mobileNetworkConfigInfo, res.Data.IsEntitySim);
                            // The final status is not decided here. ReturnFourGInfo derives it
                            // from the APN flags and the live state.
                            ReturnFourGInfo(getFourGInfoAction,  allInfoResult, result.Data);
                        }
                        else
                        {
                            NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} GetMobileNetStatus error {result.Code} {result.OriginalData} {result.OriginalMessage}");
                            getFourGInfoAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.ReadFailed, null);
                        }
                    });
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} GetSoftSimModeInfo error {res.Code} {res.OriginalData} {res.OriginalMessage}");
                    getFourGInfoAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.ReadFailed, null);
                }
            });
        }

        private void ReturnFourGInfo(Action<Bll.Model.FourG.MobileNetworkStatus, GetFourGInfoBaseResult?> getFourGInfoAction, AllInfoResult allInfoResult, MobileNetStatus mobileNetStatus)
        {
            // Defaults to ApnNotApplication, which is returned when no APN is marked as used, even
            // though the full result is still delivered.
            var findApn = Bll.Model.FourG.MobileNetworkStatus.ApnNotApplication;
            if (allInfoResult.MobileNetworkConfigInfo.ApnInfos.Any(x => x.IsUsed))
            {
                // If several APNs are flagged IsUsed, the first in list order becomes the current
                // one.
                allInfoResult.MobileNetworkConfigInfo.ApnInfo = allInfoResult.MobileNetworkConfigInfo.ApnInfos.First(x => x.IsUsed);
                // The network state is checked only when an APN is in use. If the state code is
                // not recognized, findApn keeps its ApnNotApplication default.
                CheckMobileNetStatus(mobileNetStatus, allInfoResult.IsEntitySim, ref findApn);
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} 当前使用的Apn为空");
            }
            // This is the only success exit of the chain, and it always passes a non-null
            // AllInfoResult, whatever status was chosen.
            getFourGInfoAction.Invoke(findApn, allInfoResult);
        }

        /// <summary>
        /// Maps state codes to a status split by SIM kind: 1 to online, 2 to abnormal, 0 to
        /// unknown. For example, State 2 with isEntitySim false gives AbnormalSoftSim. Any other
        /// code leaves the ref argument unchanged, so each caller's default stands:
        /// ApnNotApplication in the full read, ReadFailed in the poll.
        /// </summary>
        private void CheckMobileNetStatus(MobileNetStatus mobileNetStatus, bool isEntitySim,ref Bll.Model.FourG.MobileNetworkStatus mobileNetworkStatus)
        {
            if (mobileNetStatus.State == MOBILENETSTATUS_NORMAL)
            {
                mobileNetworkStatus = isEntitySim ? Bll.Model.FourG.MobileNetworkStatus.OnLineEntitySim : Bll.Model.FourG.MobileNetworkStatus.OnLineSoftSim;
            }
            else if (mobileNetStatus.State == MOBILENETSTATUS_ABNORMAL)
            {
                mobileNetworkStatus = isEntitySim ? Bll.Model.FourG.MobileNetworkStatus.AbnormalEntity : Bll.Model.FourG.MobileNetworkStatus.AbnormalSoftSim;
            }
            else if (mobileNetStatus.State == MOBILENETSTATUS_UNKNOWN)
            {
                mobileNetworkStatus = isEntitySim ? Bll.Model.FourG.MobileNetworkStatus.UnknownEntity : Bll.Model.FourG.MobileNetworkStatus.UnknownSoftSim;
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} 异常的移动网络状态");
            }
        }

        /// <summary>
        /// SIM_CARD_NOT_RECOGNIZED is compared with the Code of the configuration reply. The three
        /// MOBILENETSTATUS values are compared with MobileNetStatus.State.
        /// </summary>
        private const int SIM_CARD_NOT_RECOGNIZED = 19;
        private const int MOBILENETSTATUS_NORMAL = 1;
        private const int MOBILENETSTATUS_ABNORMAL = 2;
        private const int MOBILENETSTATUS_UNKNOWN = 0;

        /// <summary>
        /// 获取4G的移动网络状态(只是轮询移动网络状态才只需要查询状态而不需要全部信息)
        /// </summary>
        /// <param name="getFourGMobileNetStatusAction"></param>
        public void GetFourGMobileNetStatus(Action<Bll.Model.FourG.MobileNetworkStatus> getFourGMobileNetStatusAction, bool isEntitySim)
        {
            // Polling shortcut that skips the nine-step chain. Because the SIM kind is not
            // re-read, the caller must supply isEntitySim, for example from an earlier
            // AllInfoResult.
            if (this._netWorkRepository == null)
            {
                NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} GetFourGInfo: _netWorkRepository == null");
                getFourGMobileNetStatusAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.ReadFailed);
                return;
            }

            this._netWorkRepository.GetMobileNetStatus((result) =>
            {
                if (result.IsSuccess && result.Data != null)
                {
                    // Starting at ReadFailed means an unrecognized state code is reported as
                    // ReadFailed. For example, State 7 leaves this value unchanged.
                    Bll.Model.FourG.MobileNetworkStatus findMobileNetStatus = Bll.Model.FourG.MobileNetworkStatus.ReadFailed;
                    CheckMobileNetStatus(result.Data, isEntitySim, ref findMobileNetStatus);
                    getFourGMobileNetStatusAction.Invoke(findMobileNetStatus);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} GetFourGMobileNetStatus error {result.Code} {result.OriginalData} {result.OriginalMessage}");
                    getFourGMobileNetStatusAction.Invoke(Bll.Model.FourG.MobileNetworkStatus.ReadFailed);
                }
            });
        }

        /// <summary>
        /// 设置设备key
        /// </summary>
        /// <param name="deviceKey"></param>
        /// <param name="setDeviceKeyAction"></param>
        public void SetDeviceKey(string deviceKey, Action<bool> setDeviceKeyAction)
        {
            // The setters share one pattern: a bool callback that is false when the repository is
            // missing or the call fails. Only IsSuccess is checked, and Data is ignored.
            if (this._netWorkRepository == null)
            {
                NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} SetDeviceKey: _netWorkRepository == null");
                setDeviceKeyAction.Invoke(false);
                return;
            }

            // Only the key field is filled on the new DeviceKeyInfo.
            this._netWorkRepository.SetDeviceKeyInfo(new DeviceKeyInfo() { DeviceKey = deviceKey }, (result) =>
            {
                if (result.IsSuccess)
                {
                    setDeviceKeyAction.Invoke(true);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} SetDeviceKey error: " + result.Message);
                    setDeviceKeyAction.Invoke(false);
                }
            });
        }

        /// <summary>
        /// 设置飞行模式
        /// </summary>
        /// <param name="flightModeEnable"></param>
        /// <param name="setFligthModeAction"></param>
        public void SetFligthMode(bool flightModeEnable, Action<bool> setFligthModeAction)
        {
            if (this._netWorkRepository == null)
            {
                NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} SetFligthMode: _netWorkRepository == null");
                setFligthModeAction.Invoke(false);
                return;
            }

            // Sends a fresh FlightMode carrying just the enable flag.
            this._netWorkRepository.SetFligthMode(new FlightMode() { FlightModeEnable = flightModeEnable }, (result) =>
            {
                if (result.IsSuccess)
                {
                    setFligthModeAction.Invoke(true);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} SetFligthMode error: " +result.Message);
                    setFligthModeAction.Invoke(false);
                }
            });
        }

        /// <summary>
        /// 设置基本配置信息
        /// </summary>
        /// <param name="mobileNetworkConfigInfo"></param>
        /// <param name="setCongfiguationAction"></param>
        public void SetCongfiguation(MobileNetworkConfigInfo mobileNetworkConfigInfo, Action<bool> setCongfiguationAction)
        {
            if (this._netWorkRepository == null)
            {
                NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} SetCongfiguation: _netWorkRepository == null");
                setCongfiguationAction.Invoke(false);
                return;
            }

            // Only mobile data and roaming come from the caller. The third constructor argument is
            // always passed as true.
            BasicConfiguration basicConfiguration = new BasicConfiguration(mobileNetworkConfigInfo.IsMobileDataOpen, mobileNetworkConfigInfo.DataRoamingState,true);
            // The network type is always sent as Auto, whatever the device was configured with
            // before.
            AdvancedConfiguration advancedConfiguration = new AdvancedConfiguration { NetworkType = MobileNetworkType.Auto };

            this._netWorkRepository.SetCongfiguation(new MobileNetworkConfiguration() { BasicConfiguration = basicConfiguration, AdvancedConfiguration = advancedConfiguration }, (result) =>
            {
                if (result.IsSuccess)
                {
                    setCongfiguationAction.Invoke(true);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} SetCongfiguation error: " +result.Message);
                    setCongfiguationAction.Invoke(false);
                }
            });
        }

        /// <summary>
        /// 设置APN
        /// </summary>
        /// <param name="mobileNetworkConfigInfo"></param>
        /// <param name="setAPNInfoAction"></param>
        public void SetAPNInfo(MobileNetworkConfigInfo mobileNetworkConfigInfo, Action<bool> setAPNInfoAction)
        {
            if (this._netWorkRepository == null)
            {
                NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} SetAPNInfo: _netWorkRepository == null");
                setAPNInfoAction.Invoke(false);
                return;
            }
            // The APN list is serialized into the log before sending, so the requested values are
            // recorded even if the call fails.
            NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} SetAPNInfo: " + iJsonConvert.SerializeObject(mobileNetworkConfigInfo.ApnInfos));

            // The spread copies ApnInfos into a new list, so later edits to the caller's
            // collection do not change what was sent.
            this._netWorkRepository.SetAPNInfo(new APNs() { ApnList = [.. mobileNetworkConfigInfo.ApnInfos] }, (result) =>
            {
                if (result.IsSuccess)
                {
                    setAPNInfoAction.Invoke(true);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Network, $"{DeviceModel?.Sn} SetAPNInfo error: " +result.Message);
                    setAPNInfoAction.Invoke(false);
                }
            });
        }

        #region  设备控制 - GPS定位

        /// <summary>
        /// 获取GPS定位信息
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <param name="onResult"></param>
        public void GetGPSInfo(DeviceModel deviceModel, Action<ResultData<WSGpsInfo>>? onResult)
        {
            // This overload neither uses nor changes the singleton's state. It builds a throwaway
            // repository for the given device, and both guard failures answer with error code
            // -2001; the second also carries the device's Sn.
            if (deviceModel is null)
            {
                onResult?.Invoke(ResultData<WSGpsInfo>.Error(-2001));
                return;
            }

            var networkRepository = new DeviceControlRepositories(deviceModel).NetWorkRepository;
            if (networkRepository is null)
            {
                onResult?.Invoke(ResultData<WSGpsInfo>.Error(-2001, null, null, deviceModel.Sn));
                return;
            }

            // onResult may be null here, and it is passed through unchanged.
            networkRepository.GetGPSInfo(onResult);
        }

        public void GetGPSInfo(Action<ResultData<WSGpsInfo>>? onResult)
        {
            // Unlike the overload above, this one never calls back when no device is set.
            this._netWorkRepository?.GetGPSInfo(onResult);
        }
        #region Wifi

        public void TryConnect(string ssid, string password, bool hiddenSSID, string security, Action<ResultData<object>>? onResult, object? obj = null)
        {
            // The null-forgiving operator only silences the nullability warning. A null onResult
            // is still passed on, and obj is forwarded untouched.
            _netWorkRepository?.TryConnect(ssid, password, hiddenSSID, security, onResult!, obj);
        }

        public void Disconnect(string ssid, Action<ResultData<object>>? onResult, object? obj = null)
        {
            _netWorkRepository?.Disconnect(ssid, onResult!, obj);
        }

        public void Forget(string ssid, Action<ResultData<object>>? onResult, object? obj = null)
        {
            _netWorkRepository?.Forget(ssid, onResult!, obj);
        }

        public void GetWifiIPConfig(Action<ResultData<WifiIPConfigInfo>>? onResult)
        {
            _netWorkRepository?.GetWifiIPConfig(onResult);
        }

        public void SetWifiIPConfig(WifiIPConfigInfo wifiIPConfigInfo, Action<ResultData<WifiIPConfigInfo>>? onResult)
        {
            // The same null-forgiving pass-through is used as in the Wi‑Fi connect calls.
            _netWorkRepository?.SetWifiIPConfig(wifiIPConfigInfo, onResult!);
        }
        public void GetWifiEnabled(Action<ResultData<WifiState>>? onResult, object? obj = null)
        {
            _netWorkRepository?.GetWifiEnabled(onResult, obj);
        }

        public void SetWifiEnabled(bool enable, Action<ResultData<object>>? onResult, object? obj = null)
        {
            _netWorkRepository?.SetWifiEnabled(enable, onResult!, obj);
        }
        /// <summary>
        /// Forwards the station/AP state value unchanged. As with the other Wi‑Fi calls, nothing
        /// happens when no device is set.
        /// </summary>
        public void SetWifiApState(WiFiAPStationState wiFiApStationState, Action<ResultData<object>>? onResult, object? obj = null)
        {
            _netWorkRepository?.SetWifiApState(wiFiApStationState, onResult!, obj);
        }


        public void GetWifiList(Action<ResultData<WifiDescriptionList>>? onResult, object? obj = null)
        {
            _netWorkRepository?.GetWifiList(onResult!, obj);
        }

        /// <summary>
        /// Synchronous variant. It returns null when no repository is set, which is distinct from a
        /// failed ResultData returned by the repository.
        /// </summary>
        public ResultData<WifiDescriptionList>? GetWifiListSync()
        {
            return _netWorkRepository?.GetWifiListSync();
        }

        #endregion

        #region  设备控制 - 网络检测
        /// <summary>
        /// The network-detection calls are plain forwards and share the same silent no-op behaviour
        /// when no device is set.
        /// </summary>
        public void GetNetDetectionInfo(Action<ResultData<NetworkDetection>>? onResult)
        {
            _netWorkRepository?.GetNetDetectionInfo(onResult);
        }

        public void SetNetDetectionInfo(NetworkDetection networkDetection, Action<ResultData<NetworkDetection>>? onResult)
        {
            _netWorkRepository?.SetNetDetectionInfo(networkDetection, onResult);
        }

        /// <summary>
        /// Sends a check request built by the caller. The reply type differs from the stored
        /// detection settings used by the get and set calls above.
        /// </summary>
        public void CheckNetDetectionInfo(NetworkCheckInfo networkCheckInfo, Action<ResultData<NetworkCheckInfoResponse>>? onResult)
        {
            _netWorkRepository?.CheckNetDetectionInfo(networkCheckInfo, onResult);
        }
        #endregion

        #endregion
    }
}
