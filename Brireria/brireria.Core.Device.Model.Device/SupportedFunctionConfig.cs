namespace brireria.Core.Device.Model.Device
{
    /// <summary>
    /// 固件支持的功能（登录后由设备返回的能力集）
    /// </summary>
    public class SupportedFunctionConfig
    {
        /// <summary>
        /// Every flag defaults to false and every nested section to null, so a field missing from
        /// the device reply reads as unsupported. Test sections with ?. before reading their flags.
        /// </summary>
        public FunctionConfigInfo ConfigInfo { get; set; }
    }

    public class FunctionConfigInfo
    {
        /// <summary>
        /// Property names must match the device's JSON keys, underscores included. A renamed
        /// property no longer receives its value and stays false or null.
        /// </summary>
        public PlayManagerConfig PlayManager { get; set; }
        public TrafficConfig Traffic { get; set; }
        public NetworkFunctionConfig Network { get; set; }
        public ScreenConfigInfo ScreenConfig { get; set; }
        public UGConfigInfo UGConfig { get; set; }
        public TimeControlConfig TimeControl { get; set; }
        public VideoSourceConfig VideoSource { get; set; }

        /// <summary>
        /// RK 系列产品
        /// </summary>
        public bool TU_PRODUCT { get; set; }

        /// <summary>
        /// 同步播放
        /// </summary>
        public bool SyncPlay { get; set; }

        /// <summary>
        /// 播放日志
        /// </summary>
        public bool Playlog { get; set; }

        /// <summary>
        /// 离线升级可获取真实进度
        /// </summary>
        public bool UpgProgressForOffline { get; set; }

        /// <summary>
        /// 支持在线 OTA 升级
        /// </summary>
        public bool UpgradeForOta { get; set; }

        /// <summary>
        /// 支持锁定宽高比
        /// </summary>
        public bool IsSupportAspectRatioLockCapability { get; set; }
    }

    public class PlayManagerConfig
    {
        public bool MediaHdmi { get; set; }
        public bool EnvironmentalMedia { get; set; }
        public bool IsSupportPageDuration { get; set; }
        public bool SingleLinePageSwitch { get; set; }
        public bool ProgramCompress { get; set; }
        public bool ProgramCompressPartialUpdate { get; set; }
        public bool PlayerVersion { get; set; }
        public bool VideoSplit { get; set; }
        public bool AiWaterMark { get; set; }
        /// <summary>
        /// Null when the reply omits it, so check it before reading IsSupport.
        /// </summary>
        public FoldScreenFunctionConfig FoldScreen { get; set; }
    }

    public class FoldScreenFunctionConfig
    {
        public bool IsSupport { get; set; }
    }

    public class TrafficConfig
    {
        public bool Protocol_Debugging { get; set; }
        public bool IsSupportProtocolDebugging { get; set; }
        public bool Monitoring_Control { get; set; }
    }

    public class NetworkFunctionConfig
    {
        public bool Log4GModule { get; set; }
        public bool WiFiModuleExist { get; set; }
        public bool ApPower { get; set; }
        public bool IsSupportChannelList { get; set; }
        public bool IsSupportDetection { get; set; }
        public bool Mobile { get; set; }
        public bool WiFiApSwitch { get; set; }
    }

    public class ScreenConfigInfo
    {
        public bool RealScreenResolution { get; set; }
    }

    public class UGConfigInfo
    {
        public bool GetStoragePathByType { get; set; }
    }

    public class TimeControlConfig
    {
        public bool GPS { get; set; }
    }

    public class VideoSourceConfig
    {
        public bool VideoVersion2 { get; set; }
    }
}
