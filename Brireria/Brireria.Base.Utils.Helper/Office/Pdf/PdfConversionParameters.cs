namespace Brireria.Base.Utils.Helper.Office.Pdf
{
    public class PdfConversionParameters : IOfficeConversionParameters
    {
        public PdfConversionParameters(int width, int height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// 宽度（每页图片放入 Width x Height 内，保持页面比例）
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// 高度
        /// </summary>
        public int Height { get; set; }
    }
}
