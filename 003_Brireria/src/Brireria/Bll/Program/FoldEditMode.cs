namespace Brireria.Bll.Program;

/// <summary>
/// 节目的折叠编辑模式，取值与设备的 foldSpecialMode 相同
/// </summary>
public enum FoldEditMode
{
    /// <summary>
    /// 单屏
    /// </summary>
    NotFold = 0,

    /// <summary>
    /// 两折（上下）
    /// </summary>
    TwoFold = 1,

    /// <summary>
    /// 三折（左右）
    /// </summary>
    ThreeFold = 2,
}
