namespace Brireria.Base.Utils.Helper.Office.PPT
{
    /// <summary>
    /// PPT 按幻灯片原尺寸导出，宽度 Width 像素（高度按幻灯片比例）。
    /// </summary>
    public class PptConversionParameters : IOfficeConversionParameters
    {
        public int Width { get; set; } = 1920;
    }
}
