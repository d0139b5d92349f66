namespace Brireria.Bll.Model.FourG;

/// <summary>
/// 4G 读取结果：模块、SIM 卡与移动网络的状态
/// </summary>
public enum MobileNetworkStatus
{
    /// <summary>
    /// 读取失败
    /// </summary>
    ReadFailed,

    /// <summary>
    /// 模块未安装
    /// </summary>
    ModuleNotInstalled,

    /// <summary>
    /// 模块异常
    /// </summary>
    ModuleAbnormality,

    /// <summary>
    /// SIM 卡未识别
    /// </summary>
    SimCardNotRecognized,

    /// <summary>
    /// 未应用 APN
    /// </summary>
    ApnNotApplication,

    /// <summary>
    /// 实体卡在线
    /// </summary>
    OnLineEntitySim,

    /// <summary>
    /// 软卡在线
    /// </summary>
    OnLineSoftSim,

    /// <summary>
    /// 实体卡网络异常
    /// </summary>
    AbnormalEntity,

    /// <summary>
    /// 软卡网络异常
    /// </summary>
    AbnormalSoftSim,

    /// <summary>
    /// 实体卡网络状态未知
    /// </summary>
    UnknownEntity,

    /// <summary>
    /// 软卡网络状态未知
    /// </summary>
    UnknownSoftSim,
}
