namespace Brireria.Core.Program.Model.Data;

/// <summary>
/// 插播类型
/// </summary>
public enum SpotsType
{
    /// <summary>
    /// 立即
    /// </summary>
    IMMEDIATELY,

    /// <summary>
    /// 延时
    /// </summary>
    DELAYED,

    /// <summary>
    /// 定时
    /// </summary>
    TIMING,
}

/// <summary>
/// 插播时普通方案的状态
/// </summary>
public enum NormalProgramStatus
{
    NORMAL,
    PAUSE,
}
