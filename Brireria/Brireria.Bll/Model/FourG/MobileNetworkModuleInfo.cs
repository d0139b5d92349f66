namespace Brireria.Bll.Model.FourG;

/// <summary>
/// 4G 模块信息
/// </summary>
public class MobileNetworkModuleInfo
{
    public MobileNetworkModuleInfo(string moduleType, string imei, string? aliasName)
    {
        ModuleType = moduleType;
        IMEI = imei;
        AliasName = aliasName;
    }

    /// <summary>
    /// 模块型号
    /// </summary>
    public string ModuleType { get; }

    public string IMEI { get; }

    /// <summary>
    /// 设备名称
    /// </summary>
    public string? AliasName { get; }

    /// <summary>
    /// 设备 key
    /// </summary>
    public string DeviceKey { get; set; }
}
