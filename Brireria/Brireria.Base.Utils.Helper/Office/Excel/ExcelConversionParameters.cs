namespace Brireria.Base.Utils.Helper.Office.Excel
{
    public class ExcelConversionParameters : IOfficeConversionParameters
    {
        /// <summary>
        /// IsFixedRows is set when fixedRows is above 0.
        /// </summary>
        public ExcelConversionParameters(int width, int height, bool isScroll, int fixedRows)
        {
            Width = width;
            Height = height;
            IsScroll = isScroll;
            FixedRows = fixedRows;
            IsFixedRows = fixedRows > 0;
        }

        /// <summary>
        /// 宽度
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// 高度
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// 是否滚动模式（按页高分页）；否则为静止模式（合并为一张图）
        /// </summary>
        public bool IsScroll { get; set; }

        /// <summary>
        /// 滚动模式下固定在每页顶部的表头行数
        /// </summary>
        public int FixedRows { get; set; }

        /// <summary>
        /// 是否固定表头行
        /// </summary>
        public bool IsFixedRows { get; set; }
    }
}
