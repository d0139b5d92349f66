/*
 * A result hierarchy for reading a device's 4G state. Every result carries the module info, and
 * the subclasses add whatever else could be read. SimCardNotRecognizedResult adds nothing.
 * AllInfoResult adds the network configuration and whether the SIM is physical. Callers tell the
 * two apart by type.
 */
namespace Brireria.Bll.Model.FourG;

/// <summary>
/// 4G 读取所得的信息
/// </summary>
public abstract class GetFourGInfoBaseResult
{
    protected GetFourGInfoBaseResult(MobileNetworkModuleInfo mobileNetworkModuleInfo)
    {
        MobileNetworkModuleInfo = mobileNetworkModuleInfo;
    }

    public MobileNetworkModuleInfo MobileNetworkModuleInfo { get; }
}

/// <summary>
/// SIM 卡未识别：只有模块信息
/// </summary>
public class SimCardNotRecognizedResult : GetFourGInfoBaseResult
{
    public SimCardNotRecognizedResult(MobileNetworkModuleInfo mobileNetworkModuleInfo) : base(mobileNetworkModuleInfo)
    {
    }
}

/// <summary>
/// 4G 全部信息
/// </summary>
public class AllInfoResult : GetFourGInfoBaseResult
{
    public AllInfoResult(MobileNetworkModuleInfo mobileNetworkModuleInfo, MobileNetworkConfigInfo mobileNetworkConfigInfo, bool isEntitySim) : base(mobileNetworkModuleInfo)
    {
        MobileNetworkConfigInfo = mobileNetworkConfigInfo;
        IsEntitySim = isEntitySim;
    }

    public MobileNetworkConfigInfo MobileNetworkConfigInfo { get; }

    /// <summary>
    /// 是否实体 SIM 卡
    /// </summary>
    public bool IsEntitySim { get; }
}
