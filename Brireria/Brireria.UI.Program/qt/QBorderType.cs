namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 预览渲染器的边框样式号（Border.Style）：0 无边框，1–6 为内置线框，更大的为花纹边框
    /// </summary>
    public static class QBorderType
    {
        public const int QBORDER_NONE = 0;

        public const int QBORDER_RESERVED6 = 6;
    }
}
