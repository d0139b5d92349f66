/*
 * Holds the settings passed to the Word conversion: the output width, the height, and two flags
 * for automatic typesetting and margins.
 */
namespace Brireria.Base.Utils.Helper.Office.Word
{
    public class WordConversionParameters : IOfficeConversionParameters
    {
        /// <summary>
        /// Both flags default to false, so callers that pass only a width and a height get neither
        /// option.
        /// </summary>
        public WordConversionParameters(int width, int height, bool isAutomaticTypesetting = false, bool isHasMargin = false)
        {
            Width = width;
            Height = height;
            IsAutomaticTypesetting = isAutomaticTypesetting;
            IsHasMargin = isHasMargin;
        }

        /// <summary>
        /// 宽度
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// 高度（-1:表示不特殊指定；此时实际高度按原始宽高比缩放宽度得出）
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// 是否自动排版
        /// </summary>
        public bool IsAutomaticTypesetting { get; set; }

        /// <summary>
        /// 是否有边距
        /// </summary>
        public bool IsHasMargin { get; set; }
    }
}
