namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 旋转角度
/// </summary>
public static class RotationAngleHelper
{
    /// <summary>
    /// 归一到 0、90、180、270：取最近的 90 度倍数，负角度与 360 以上按圆周折算
    /// </summary>
    public static int NormalizeToStep90(int angle)
    {
        int step = (int)Math.Round(angle / 90d, MidpointRounding.AwayFromZero);
        return ((step % 4 + 4) % 4) * 90;
    }
}
