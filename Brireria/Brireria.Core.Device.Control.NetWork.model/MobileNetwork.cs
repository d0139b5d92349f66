namespace Brireria.Core.Device.Control.NetWork.model;

/// <summary>
/// 移动网络模块的工作状态
/// </summary>
public class HardwareState
{
    public bool State { get; set; }
}

/// <summary>
/// 移动网络模块信息
/// </summary>
public class ModuleInfo
{
    /// <summary>
    /// 模块型号
    /// </summary>
    public string ModuleType { get; set; }

    /// <summary>
    /// 模块类型，3 为 4G 模块
    /// </summary>
    public int ModuleTypeCode { get; set; }

    public string IMEI { get; set; }
}

/// <summary>
/// 设备 key
/// </summary>
public class DeviceKeyInfo
{
    public string DeviceKey { get; set; }
}

/// <summary>
/// 移动网络配置
/// </summary>
public class MobileNetworkConfiguration
{
    public BasicConfiguration BasicConfiguration { get; set; }
    public AdvancedConfiguration AdvancedConfiguration { get; set; }
}

/// <summary>
/// 移动网络基本配置
/// </summary>
public class BasicConfiguration
{
    public BasicConfiguration()
    {
    }

    public BasicConfiguration(bool mobleDataEnable, bool dataRoamingEnable, bool singleLevel)
    {
        MobleDataEnable = mobleDataEnable;
        DataRoamingEnable = dataRoamingEnable;
        SingleLevel = singleLevel;
    }

    /// <summary>
    /// 移动数据开关
    /// </summary>
    public bool MobleDataEnable { get; set; }

    /// <summary>
    /// 数据漫游开关
    /// </summary>
    public bool DataRoamingEnable { get; set; }

    public bool SingleLevel { get; set; }
}

/// <summary>
/// 移动网络高级配置
/// </summary>
public class AdvancedConfiguration
{
    public MobileNetworkType NetworkType { get; set; }
}

/// <summary>
/// 移动网络制式
/// </summary>
public enum MobileNetworkType
{
    Auto,
}

/// <summary>
/// APN 列表
/// </summary>
public class APNs
{
    public List<ApnInfo> ApnList { get; set; } = new List<ApnInfo>();
}

/// <summary>
/// 一个 APN
/// </summary>
public class ApnInfo
{
    /// <summary>
    /// APN 名称（4G 页签的 APN 下拉框显示它）
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// 是否为当前使用的 APN
    /// </summary>
    public bool IsUsed { get; set; }
}

/// <summary>
/// 飞行模式
/// </summary>
public class FlightMode
{
    public bool FlightModeEnable { get; set; }
}

/// <summary>
/// SIM 卡模式
/// </summary>
public class SoftSimModeInfo
{
    /// <summary>
    /// 是否实体 SIM 卡
    /// </summary>
    public bool IsEntitySim { get; set; }
}

/// <summary>
/// 移动网络状态：0 未知，1 正常，2 异常
/// </summary>
public class MobileNetStatus
{
    public int State { get; set; }
}
