namespace Brireria.Bll.Program;

/// <summary>
/// 节目的折叠编辑模式，取值与设备的 foldSpecialMode 相同；大于 0 为折叠屏
/// </summary>
public enum FoldEditMode
{
    NotFold = 0,
    TwoFold = 1,
    ThreeFold = 2,
}
