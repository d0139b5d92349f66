namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 边框流水方向（预览的 borderDirection 值，与 ContainerPreview 一致：顺时针为 1）
    /// </summary>
    public enum WingBorderDirection
    {
        WingBorderDirectionAntiClockWise = 0,
        WingBorderDirectionClockWisie = 1,
    }
}
