/*
 * Keeps the state held for each device and answers questions about what it supports. DeviceModel
 * carries identity, network ports, credentials, screen sizes, connection flags, firmware version
 * info and the firmware capability set (SFConfig). DeviceModelExtension reads those fields to
 * decide which pages and protocols a device supports. Most checks read boolean flags from
 * SFConfig. IsSupport instead combines the HTTPS port with a firmware version floor, and
 * IsTuDevice, IsJtDevice and IsTbDevice choose which floor applies. CheckIsSupportFourGLogAsync is
 * the one check that queries the network repository for mobile module info and reports through a
 * callback rather than a return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brireria.Base.Utils.Helper;
using Config;
using Brireria.Base.Log;
using brireria.Core.Device.Control.NetWork;
using Brireria.Core.Device.Control.NetWork.model;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Model.Device
{
    /// <summary>
    /// 设备状态
    /// </summary>
    public class DeviceModel : BaseDeviceModel
    {
        //默认设备所属分组,未分组
        public const string GROUPROOTNODE = "Root";

        /// <summary>
        /// IsSupport requires this exact HTTPS port. It is also one of the two ports that
        /// IsTrustedDeviceHttpsPort accepts.
        /// </summary>
        public const int TERMINALENTRANCEPORTHTTPS = 16674;
        public const int TERMINALENTRANCEPORTWEBSOCKET = 16675;

        /// <summary>
        /// 设备的新建时间
        /// </summary>
        public DateTime TimeOfDiscovery { get; set; } = DateTime.MinValue;

        /// <summary>
        /// 最近刷新arp时间
        /// </summary>
        public DateTime LastArpTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// 产品类型名称
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// 平台类型
        /// </summary>
        public string Platform { get; set; }

        /// <summary>
        /// 设备唯一标识
        /// </summary>
        public string Sn { get; set; }

        /// <summary>
        /// 屏幕分辨率-默认历史数据，非正确值，使用时需要先判断是否大于0
        /// </summary>
        public int ScreenWidth { get; set; }

        /// <summary>
        /// 屏幕分辨率-默认历史数据，非正确值，使用时需要先判断是否大于0
        /// </summary>
        public int ScreenHeight { get; set; }
        /// <summary>
        /// Prefers ScreenWidth and falls back to DisplayWidth when ScreenWidth is zero or negative.
        /// For example, ScreenWidth 0 and DisplayWidth 1920 give 1920. The fallback value is not
        /// checked, so when both are 0 the result is 0.
        /// </summary>
        public int Width => ScreenWidth <= 0 ? DisplayWidth : ScreenWidth;

        /// <summary>
        /// Uses the same fallback as Width: ScreenHeight when it is positive, otherwise
        /// DisplayHeight.
        /// </summary>
        public int Height => ScreenHeight <= 0 ? DisplayHeight : ScreenHeight;

        /// <summary>
        /// 设备名称
        /// </summary>
        public string AliasName { get; set; }

        /// <summary>
        /// 设备加密Key
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// FTP端口
        /// </summary>
        public int FtpPort { get; set; }

        /// <summary>
        /// TCP端口
        /// </summary>
        public int TcpPort { get; set; }

        /// <summary>
        /// 系统设置FtpPort端口
        /// </summary>
        public int SyssetFtpPort { get; set; }

        /// <summary>
        /// 系统设置TCP端口
        /// </summary>
        public int SyssetTcpPort { get; set; }

        /// <summary>
        /// Https端口
        /// </summary>
        public int TerminalEntrancePortHttps { get; set; }

        /// <summary>
        /// Websocket端口
        /// </summary>
        public int TerminalEntrancePortWebSocket { get; set; }

        /// <summary>
        /// 产品型号id
        /// </summary>
        public int ModelId { get; set; }

        /// <summary>
        /// IP 网段是否安全
        /// </summary>
        public bool Privacy { get; set; }

        /// <summary>
        /// IP
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// token
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// 手机连接设备密码
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// 设备所属组ID
        /// </summary>
        public string DeviceGroupId { get; set; } = GROUPROOTNODE;

        /// <summary>
        /// 设备序号
        /// </summary>
        public int OrderIndex { get; set; }

        /// <summary>
        /// 指定IP
        /// </summary>
        public bool IsAppointIp { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedTime { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime UpdateTime { get; set; }

        public bool AutoLogin { get; set; }

        /// <summary>
        /// IP有效性检测
        /// </summary>
        public bool IsIpValid { get; set; } = true;

        /// <summary>
        /// 设备类型--有屏有音箱，有屏无音箱，无屏有音箱
        /// </summary>
        public DeviceType DeviceType { get; set; }

        /// <summary>
        /// Backing field for Status, so that the setter can log before it stores a value.
        /// </summary>
        private DeviceStatus _status;

        public DeviceStatus Status
        {
            get => _status;
            set
            {
                // Every assignment of Offline is logged, including repeated assignments while the
                // device is already offline and the assignment made inside Copy. Other statuses
                // are stored without logging.
                if (value is DeviceStatus.Offline)
                {
                    NLogHelper.LogDebug($"设备离线:{Sn} {AliasName}");
                }
                _status = value;
            }

        }

        /// <summary>
        /// 固件版本返回类
        /// </summary>
        public FirmwareVersionInfo Version { get; set; }

        /// <summary>
        /// 固件支持的功能
        /// </summary>
        public SupportedFunctionConfig SFConfig { get; set; }

        /// <summary>
        /// 账号（曾经也用于交互服务器登录）
        /// </summary>
        public string user { get; set; }

        public bool IsBizLogicConnected { get; set; }

        public bool IsSyssetConnected { get; set; }

        /// <summary>
        /// Candidate connection entries, each with a type, an address and a priority. Copy hands
        /// this same list instance to the copy instead of cloning it.
        /// </summary>
        public List<Model.Device.DeviceConnectInfo> IpBeans { get; set; }

        /// <summary>
        /// 屏幕横向宽度
        /// </summary>
        public int DisplayWidth { get; set; }

        /// <summary>
        /// 屏幕纵向高度
        /// </summary>
        public int DisplayHeight { get; set; }

        /// <summary>
        /// maxWidth像素
        /// </summary>
        public int MaxWidth { get; set; }

        /// <summary>
        /// 流量统计监听端口
        /// </summary>
        public int TrafficPort { get; set; } = 5000;

        /// <summary>
        /// Joins seven display values with the ASCII unit separator U+001F: alias, IP, product
        /// name, firmware version name, status, effective Width and effective Height. Null text and
        /// a null Version become empty strings. Two models give equal signatures only when all
        /// seven values match. The separator keeps "ab" + "c" distinct from "a" + "bc", as long as
        /// no field itself contains U+001F.
        /// </summary>
        public static string BuildDeviceTreeDisplaySignature(DeviceModel deviceModel)
        {
            return string.Join("\u001F",
                deviceModel.AliasName ?? string.Empty,
                deviceModel.IpAddress ?? string.Empty,
                deviceModel.ProductName ?? string.Empty,
                deviceModel.Version?.SystemVersionName ?? string.Empty,
                deviceModel.Status.ToString(),
                deviceModel.Width.ToString(),
                deviceModel.Height.ToString());
        }
    }

    /// <summary>
    /// One connection candidate for a device, holding a connection type, an address and a priority
    /// value. It is used for DeviceModel.IpBeans and SearchResultDeviceModel.ipBeans.
    /// </summary>
    public class DeviceConnectInfo
    {
        public DeviceConnectType type { get; set; }
        public string ip { get; set; }
        public int priority { get; set; }
    }

    public static class DeviceModelExtension
    {
        /// <summary>
        /// ModelId values for which IsSupportScreenConfigFromModelId reports false. Any ModelId not
        /// in this list, including the default 0, counts as supported.
        /// </summary>
        private static readonly List<int> IsNotSupportScreenConfigModelIds = new List<int>
        {
            38410,
            38411,
            38444,
            38451,
            38453
        };

        /// <summary>
        /// HTTPS port that GetTerminalHttpsPort returns when the device reports none. It is also
        /// the second port that IsTrustedDeviceHttpsPort accepts.
        /// </summary>
        private const int DefaultExpressHttpsPort = 16673;

        /// <summary>
        ///  复制deviceModel
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static DeviceModel Copy(this DeviceModel deviceModel)
        {
            if (deviceModel == null)
            {
                throw new ArgumentNullException(nameof(deviceModel));
            }
            // Builds a new DeviceModel field by field. The Status assignment goes through the
            // logging setter. Reference values such as the IpBeans list are shared with the
            // source, so changing that list through one model shows in the other. Width and Height
            // need no assignment because they are computed from the copied screen and display
            // sizes.
            return new DeviceModel
            {
                ProductName = deviceModel.ProductName,
                Platform = deviceModel.Platform,
                Sn = deviceModel.Sn,
                ScreenWidth = deviceModel.ScreenWidth,
                ScreenHeight = deviceModel.ScreenHeight,
                AliasName = deviceModel.AliasName,
                Key = deviceModel.Key,
                FtpPort = deviceModel.FtpPort,
                TcpPort = deviceModel.TcpPort,
                SyssetFtpPort = deviceModel.SyssetFtpPort,
                SyssetTcpPort = deviceModel.SyssetTcpPort,
                TerminalEntrancePortHttps = deviceModel.TerminalEntrancePortHttps,
                TerminalEntrancePortWebSocket = deviceModel.TerminalEntrancePortWebSocket,
                ModelId = deviceModel.ModelId,
                Privacy = deviceModel.Privacy,
                IpAddress = deviceModel.IpAddress,
                Token = deviceModel.Token,
                Password = deviceModel.Password,
                TimeOfDiscovery = deviceModel.TimeOfDiscovery,
                LastArpTime = deviceModel.LastArpTime,
                DeviceGroupId = deviceModel.DeviceGroupId,
                OrderIndex = deviceModel.OrderIndex,
                IsAppointIp = deviceModel.IsAppointIp,
                CreatedTime = deviceModel.CreatedTime,
                UpdateTime = deviceModel.UpdateTime,
                AutoLogin = deviceModel.AutoLogin,
                Status = deviceModel.Status,
                IsIpValid = deviceModel.IsIpValid,
                Version = deviceModel.Version,
                SFConfig = deviceModel.SFConfig,
                user = deviceModel.user,
                TrafficPort = deviceModel.TrafficPort,
                IsBizLogicConnected = deviceModel.IsBizLogicConnected,
                IsSyssetConnected = deviceModel.IsSyssetConnected,
                IpBeans = deviceModel.IpBeans,
                DisplayWidth = deviceModel.DisplayWidth,
                DisplayHeight = deviceModel.DisplayHeight,
                MaxWidth = deviceModel.MaxWidth,
                DeviceType = deviceModel.DeviceType,
            };
        }

        public static bool IsSupportScreenConfigFromModelId(this DeviceModel deviceModel)
        {
            // Looks up ModelId in the list only; firmware capability flags are not consulted.
            return !IsNotSupportScreenConfigModelIds.Contains(deviceModel.ModelId);
        }

        public static bool IsSupport(this DeviceModel deviceModel)
        {
            // Reports false until firmware version info is present, because the version gates
            // below read SystemVersionName from it.
            if (deviceModel == null || deviceModel.Version == null)
            {
                return false;
            }

            // The port must equal 16674 exactly. A device reporting 0 is rejected here, even
            // though GetTerminalHttpsPort would fall back to 16673 for it.
            if (deviceModel.TerminalEntrancePortHttps != DeviceModel.TERMINALENTRANCEPORTHTTPS)
            {
                NLogHelper.LogInfo($"unsupport deviceModel.TerminalEntrancePortHttps = {deviceModel.TerminalEntrancePortHttps}");
                return false;
            }
            
            var version = deviceModel.Version.SystemVersionName;
            // The family checks run in this order and the first match picks the version floor. For
            // example, a product named "TU..." is gated at 1.6.0 even if it would also pass
            // IsJtDevice. StringHelper.IsVersionGreater performs the comparison against each
            // floor.
            if (IsTuDevice(deviceModel))
            {
                return StringHelper.IsVersionGreater(version, "1.6.0");
            }
            else if (IsJtDevice(deviceModel))
            {
                return StringHelper.IsVersionGreater(version, "1.15.0");
            }
            else if (IsTbDevice(deviceModel))
            {
                return StringHelper.IsVersionGreater(version, "4.7.4");
            }
            // A device in none of the three families, with the required port and a version
            // present, is reported as supported.
            NLogHelper.LogInfo($"unsupport 其他情况 {deviceModel.Sn} {deviceModel.ProductName} {deviceModel.Version.SystemVersion}");
            return true;
        }

        /// <summary>
        /// 页面驱动设备协议调试/抓包页面的显示
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <returns></returns>
        public static bool GetIsSupportProtocolDebugging(this DeviceModel deviceModel)
        {
            if (deviceModel == null)
            {
                NLogHelper.LogInfo("GetIsSupportProtocolDebugging deviceModel is null, return false");
                return false;
            }

            // True when the capability set says so. While SFConfig is missing, a ProductName
            // starting with "JT" in any letter case is accepted instead, for example "jt200". Once
            // SFConfig is present the name no longer counts, even if the flag is absent.
            bool isSupport = deviceModel.SFConfig?.ConfigInfo?.Traffic?.Protocol_Debugging == true;
            bool isJtFallback = deviceModel.SFConfig == null &&
                                !string.IsNullOrEmpty(deviceModel.ProductName) &&
                                deviceModel.ProductName.StartsWith("JT", StringComparison.OrdinalIgnoreCase);
            return isSupport || isJtFallback;
        }

        /// <summary>
        /// 页面实时打印日志页面的显示
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <returns></returns>
        public static bool GetIsSupportRealTimeLog(this DeviceModel deviceModel)
        {
            if (deviceModel == null)
            {
                return false;
            }

            // Same shape as GetIsSupportProtocolDebugging, including the "JT" name fallback. It
            // reads the IsSupportProtocolDebugging flag of the traffic config and logs nothing for
            // a null model.
            bool isSupport = deviceModel.SFConfig?.ConfigInfo?.Traffic?.IsSupportProtocolDebugging == true;
            bool isJtFallback = deviceModel.SFConfig == null &&
                                !string.IsNullOrEmpty(deviceModel.ProductName) &&
                                deviceModel.ProductName.StartsWith("JT", StringComparison.OrdinalIgnoreCase);
            return isSupport || isJtFallback;
        }

        /// <summary>
        /// 监控开关
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <returns></returns>
        public static bool GetIsSupportMonitoringControl(this DeviceModel deviceModel)
        {
            if (deviceModel == null)
            {
                NLogHelper.LogInfo("GetIsSupportMonitoringControl deviceModel is null, return false");
                return false;
            }

            // There is no product-name fallback here: without SFConfig the answer is false. The
            // result is logged on every call.
            var isSupport = deviceModel.SFConfig?.ConfigInfo?.Traffic?.Monitoring_Control == true;
            NLogHelper.LogInfo($"GetIsSupportMonitoringControl {deviceModel.Sn} {isSupport}");
            return isSupport;
        }

        /// <summary>
        /// 文件管理是否支持获取指定类型的存储目录
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <returns></returns>
        public static bool GetIsStoragePath(this DeviceModel deviceModel)
        {
            try
            {
                // A null anywhere along SFConfig, ConfigInfo or UGConfig yields false through the
                // null-conditional chain. The catch logs the exception with the device's Sn and
                // returns false.
                var isSupport = deviceModel.SFConfig?.ConfigInfo?.UGConfig?.GetStoragePathByType == true;
                NLogHelper.LogInfo(LogModuleType.Utils, $"{deviceModel.Sn} GetIsStoragePath 返回结果: {isSupport}");
                return isSupport;
            }
            catch (Exception e)
            {
                NLogHelper.LogError(LogModuleType.Utils, deviceModel.Sn + " GetIsStoragePath Ex", e);
                return false;
            }
        }

        /// <summary>
        /// 设备 HTTPS 端口，未配置时回退到默认端口。
        /// </summary>
        /// <returns></returns>
        public static int GetTerminalHttpsPort(this DeviceModel deviceModel)
        {
            // Any positive reported port wins. Zero or a negative value falls back to 16673.
            if (deviceModel.TerminalEntrancePortHttps > 0)
            {
                return deviceModel.TerminalEntrancePortHttps;
            }

            return DefaultExpressHttpsPort;
        }

        /// <summary>
        /// 判断指定端口是否属于必须跳过证书校验的受信任设备 HTTPS 端口。
        /// </summary>
        /// <param name="port">待判断的端口号。</param>
        /// <returns>`true` 表示需要跳过证书校验；否则 `false`。</returns>
        public static bool IsTrustedDeviceHttpsPort(int port)
        {
            // Accepts exactly two port numbers, 16674 and 16673; every other port gives false.
            return port == DeviceModel.TERMINALENTRANCEPORTHTTPS || port == DefaultExpressHttpsPort;
        }

        /// <summary>
        /// 判断当前 HTTPS 请求是否命中必须跳过证书校验的设备端口。
        /// 仅匹配设备指定 HTTPS 端口（16674）和快递旧设备默认 HTTPS 端口（16673），
        /// 避免外网 HTTPS 请求被误放行。
        /// </summary>
        /// <param name="requestUri">当前 HTTP 请求地址。</param>
        /// <returns>`true` 表示需要跳过证书校验；否则 `false`。</returns>
        public static bool ShouldTrustDeviceHttpsCertificate(Uri requestUri)
        {
            if (requestUri == null)
            {
                return false;
            }

            //默认 HTTPS（443）等标准端口不属于设备端口，不跳过校验
            if (requestUri.IsDefaultPort)
            {
                return false;
            }

            // After the default-port check, the decision rests on the port number alone. For
            // example, a request to port 16674 returns true and one to port 8443 returns false.
            return IsTrustedDeviceHttpsPort(requestUri.Port);
        }
        //获取图片请求地址
        public static string GetImageUrl(this DeviceModel deviceModel, string remotePath)
        {
            return $"https://{deviceModel.IpAddress}:{GetTerminalHttpsPort(deviceModel)}/{remotePath}";
        }

        /// <summary>
        /// 获取密码
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <returns></returns>
        public static string GetFtpPassword(this DeviceModel deviceModel)
        {
            string sysPass = null;
            try
            {
                // No password can be formed without a Key, so the method logs an error and returns
                // null.
                if (string.IsNullOrEmpty(deviceModel.Key))
                {
                    NLogHelper.LogError(LogModuleType.RemoteSocket, deviceModel.Sn + " GetFtpPassword Key IsNullOrEmpty");
                    return null;
                }

                var result = deviceModel.Sn;
                // The prefix is always 8 characters long. It is the last 8 characters of Sn when
                // Sn has at least 8, otherwise Sn left-padded with '0'. For example, "AB123"
                // becomes "000AB123", and a 12-character Sn keeps only its final 8 characters.
                if (result.Length >= 8)
                {
                    result = result.Substring(result.Length - 8, 8);
                }
                else
                {
                    result = result.PadLeft(8, '0');
                }

                // The result has the form prefix + "@" + Key. A null Sn throws at the Length
                // check; the catch logs it and the method returns the still-null sysPass.
                sysPass = result + "@" + deviceModel.Key;
            }
            catch (Exception e)
            {
                NLogHelper.LogError(LogModuleType.Utils, deviceModel.Sn + " GetFtpPassword Ex", e);
            }

            return sysPass;
        }

        /// <summary>
        /// 是否是RK系列
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <returns></returns>
        public static bool IsTuDevice(this DeviceModel deviceModel)
        {
            // Matches names starting with "TU" or "TV", or a capability set flagged TU_PRODUCT.
            // Neither ProductName nor ConfigInfo is null-checked. ProductName must therefore be
            // non-null, and when SFConfig is present its ConfigInfo must be too.
            return deviceModel.ProductName.StartsWith("TU") ||
                   deviceModel.ProductName.StartsWith("TV") ||
                   deviceModel.SFConfig?.ConfigInfo.TU_PRODUCT == true;
        }

        public static bool IsJtDevice(this DeviceModel deviceModel)
        {
            // Jt membership is the protocol-debugging capability. It therefore includes the "JT"
            // product-name fallback that applies while SFConfig is missing.
            return GetIsSupportProtocolDebugging(deviceModel);
        }

        public static bool IsTbDevice(this DeviceModel deviceModel)
        {
            // Matches a name starting with 'T' or "AD" that is neither Tu nor Jt, for example
            // "TB10" with no TU_PRODUCT flag and no protocol debugging. Because of these
            // exclusions, no device falls into both Tb and one of the other two families.
            return (deviceModel.ProductName.StartsWith('T') || deviceModel.ProductName.StartsWith("AD")) && !IsTuDevice(deviceModel) && !IsJtDevice(deviceModel);
        }

        /// <summary>
        /// 是否支持 HDMI 输入
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <returns></returns>
        public static bool IsHDMIInSupport(this DeviceModel deviceModel)
        {
            // Only SFConfig is null-conditional. A missing capability set gives false, but a
            // present one must have ConfigInfo and PlayManager set. IsEnvironmentMediaSupport and
            // IsRealScreenResolutionSupport below follow the same pattern.
            var isSupport = deviceModel.SFConfig?.ConfigInfo.PlayManager.MediaHdmi == true;
            NLogHelper.LogInfo($"IsHDMIInSupport {deviceModel.Sn} {isSupport}");
            return isSupport;
        }

        /// <summary>
        /// 是否支持 环境媒体文件播放
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <returns></returns>
        public static bool IsEnvironmentMediaSupport(this DeviceModel deviceModel)
        {
            var isSupport = deviceModel.SFConfig?.ConfigInfo.PlayManager.EnvironmentalMedia == true;
            NLogHelper.LogInfo($"IsEnvironmentMediaSupport {deviceModel.Sn} {isSupport}");
            return isSupport;
        }

        /// <summary>
        /// 是否支持 屏幕横纵数据真实性
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <returns></returns>
        public static bool IsRealScreenResolutionSupport(this DeviceModel deviceModel)
        {
            var isSupport = deviceModel.SFConfig?.ConfigInfo.ScreenConfig.RealScreenResolution == true;
            NLogHelper.LogDebug($"[ScreenResolution] IsRealScreenResolutionSupport {deviceModel.Sn} {isSupport}");
            return isSupport;
        }

        /// <summary>
        /// 是否支持来源页面持续时长
        /// </summary>
        public static bool IsSupportPageDuration(this DeviceModel deviceModel)
        {
            // Guards the model, SFConfig and ConfigInfo against null; PlayManager is still
            // dereferenced without a check.
            if (deviceModel?.SFConfig?.ConfigInfo == null)
            {
                return false;
            }

            var isSupport = deviceModel.SFConfig?.ConfigInfo.PlayManager.IsSupportPageDuration == true;
            NLogHelper.LogInfo($"IsSupportPageDuration {deviceModel.Sn} {isSupport}");
            return isSupport;
        }

        /// <summary>
        /// 是否支持单行页面切换
        /// </summary>
        public static bool IsSupportSingleLinePageSwitch(this DeviceModel deviceModel)
        {
            if (deviceModel?.SFConfig?.ConfigInfo == null)
            {
                return false;
            }

            var isSupport = deviceModel.SFConfig.ConfigInfo.PlayManager.SingleLinePageSwitch;
            NLogHelper.LogInfo($"IsSupportSingleLinePageSwitch {deviceModel.Sn} {isSupport}");
            return isSupport;
        }


        /// <summary>
        /// 当前地区是否支持，空或GLOBAL为全球支持
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public static bool IsSupportCurrentRegion(this DeviceModel device)
        {
            // A null SupportRegion list allows every region. Otherwise, a "GLOBAL" entry allows
            // all regions. Failing that, some entry must exactly equal, case-sensitively, the
            // region derived from CommonAppConfig.AppCurrentLanguage.
            var supportRegion = device.Version?.SupportRegion;
            if (supportRegion != null)
            {
                if (supportRegion.Any(x => x.Region == "GLOBAL"))
                {
                    return true;
                }

                return supportRegion.Any(x => x.Region == CommonAppConfig.AppCurrentLanguage.GetRegion());
            }

            return true;
        }

        /// <summary>
        /// 下载节目是否已支持透传
        /// </summary>
        /// <returns></returns>
        public static bool GetIsSupportDownLoadProgramProtocol(this DeviceModel deviceModel)
        {
            // Needs a capability set; its ConfigInfo and PlayManager are then read without null
            // checks.
            return deviceModel.SFConfig != null && deviceModel.SFConfig.ConfigInfo.PlayManager.ProgramCompress;
        }

        public static bool GetIsSupportProgramCompressPartialUpdate(this DeviceModel deviceModel)
        {
            // Short-circuits, so the partial-update flag is read only when compressed program
            // download is supported. The partial flag alone never yields true.
            return deviceModel.GetIsSupportDownLoadProgramProtocol() && deviceModel.SFConfig.ConfigInfo.PlayManager.ProgramCompressPartialUpdate;
        }

        public static bool GetIsSupportPlayLog(this DeviceModel deviceModel)
        {
            // 设备为空时返回false
            if (deviceModel == null)
            {
                return false;
            }

            // 先判断设备是否支持
            if (!deviceModel.IsSupport())
            {
                return false;
            }

            // Reached only when IsSupport passes, so the port and firmware version gates also
            // apply to play logs.
            return deviceModel.SFConfig?.ConfigInfo?.Playlog == true;
        }

        /// <summary>
        /// 获取设备是否支持4G日志功能
        /// </summary>
        /// <param name="deviceModel">设备模型</param>
        /// <returns>是否支持4G日志功能</returns>
        public static bool GetIsSupportFourGLog(this DeviceModel deviceModel)
        {
            // 设备为空时返回false
            if (deviceModel == null)
            {
                NLogHelper.LogInfo("4G日志：GetIsSupportFourGLog 设备为空，返回false");
                return false;
            }

            // 能力集未同步时先保持false，避免错误展示
            if (deviceModel.SFConfig == null || deviceModel.SFConfig.ConfigInfo == null || deviceModel.SFConfig.ConfigInfo.Network == null)
            {
                NLogHelper.LogInfo($"4G日志：GetIsSupportFourGLog 能力集不完整，设备SN: {deviceModel.Sn}，SFConfig: {deviceModel.SFConfig != null}，ConfigInfo: {deviceModel.SFConfig?.ConfigInfo != null}，Network: {deviceModel.SFConfig?.ConfigInfo?.Network != null}，返回false");
                return false;
            }

            // Comparing with true turns a null flag into false. This synchronous check stops at
            // the capability flag and does not query the module type as
            // CheckIsSupportFourGLogAsync does.
            bool hasLog4GModule = deviceModel.SFConfig.ConfigInfo.Network.Log4GModule == true;
            NLogHelper.LogInfo($"4G日志：GetIsSupportFourGLog 设备SN: {deviceModel.Sn}，Network.Log4GModule: {hasLog4GModule}");

            if (!hasLog4GModule)
            {
                NLogHelper.LogInfo($"4G日志：GetIsSupportFourGLog 设备SN: {deviceModel.Sn}，Log4GModule=false，返回false");
                return false;
            }

            return true;
        }

        /// <summary>
        /// 异步检查设备是否支持4G日志功能
        /// </summary>
        /// <param name="deviceModel">设备模型</param>
        /// <param name="callback">回调函数，参数为是否支持4G日志</param>
        public static void CheckIsSupportFourGLogAsync(this DeviceModel deviceModel, Action<bool> callback)
        {
            // 设备为空时返回false
            if (deviceModel == null)
            {
                NLogHelper.LogInfo("4G日志：CheckIsSupportFourGLogAsync 设备为空，返回false");
                // Each early exit invokes callback with false and then returns. callback may be
                // null, so every invocation is null-conditional.
                callback?.Invoke(false);
                return;
            }

            // 能力集未同步时先保持false，避免错误展示
            if (deviceModel.SFConfig == null || deviceModel.SFConfig.ConfigInfo == null || deviceModel.SFConfig.ConfigInfo.Network == null)
            {
                NLogHelper.LogInfo($"4G日志：CheckIsSupportFourGLogAsync 能力集不完整，设备SN: {deviceModel.Sn}，返回false");
                callback?.Invoke(false);
                return;
            }

            // Log4GModule 为 true 只说明网络模块侧有 4G 日志能力。
            // 只有设备当前挂载的是 4G 模块时，才真正支持 4G 日志页面。
            if (deviceModel.SFConfig.ConfigInfo.Network.Log4GModule != true)
            {
                NLogHelper.LogInfo($"4G日志：CheckIsSupportFourGLogAsync 设备SN: {deviceModel.Sn}，Log4GModule=false，返回false");
                callback?.Invoke(false);
                return;
            }

            // 查询移动网络模块型号，确认是否为 4G 模块，避免 5G 误显示 4G 日志页面
            var repositories = new DeviceControlRepositories(deviceModel);
            // A fresh DeviceControlRepositories is built for this device on each call, and its
            // NetWorkRepository performs the module query.
            INetWorkRepository netWorkRepository = repositories.NetWorkRepository;
            if (netWorkRepository == null)
            {
                NLogHelper.LogWarn($"4G日志：CheckIsSupportFourGLogAsync NetWorkRepository为空，设备SN: {deviceModel.Sn}，返回false");
                callback?.Invoke(false);
                return;
            }
            // The answer is passed on from inside the GetMobileNetInfo callback. A null result, an
            // unsuccessful result or missing data all map to false.
            netWorkRepository.GetMobileNetInfo(new Action<ResultData<ModuleInfo>>(result =>
            {
                if (result == null || !result.IsSuccess || result.Data == null)
                {
                    NLogHelper.LogWarn($"4G日志：CheckIsSupportFourGLogAsync 获取模块信息失败，设备SN: {deviceModel.Sn}，Code: {result?.Code}，Message: {result?.Message}");
                    callback?.Invoke(false);
                    return;
                }

                // 3 为 4G 模块，只有 4G 模块才支持4G日志
                bool isFourGModule = result.Data.ModuleTypeCode == 3;
                NLogHelper.LogInfo($"4G日志：CheckIsSupportFourGLogAsync 设备SN: {deviceModel.Sn}，moduleType: {result.Data.ModuleTypeCode}，model: {result.Data.ModuleType}，支持: {isFourGModule}");
                callback?.Invoke(isFourGModule);
            }));
        }
    }
}
