using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums;

/// <summary>
/// 滚动方向
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum MoveType
{
    /// <summary>
    /// 顺时针（边框流水）
    /// </summary>
    CLOCK_WISE,

    /// <summary>
    /// 向上滚动。两个别名写在前面：名字按值排序后二分查找，这样写出的名字仍是 MARQUEE_UP
    /// </summary>
    BOTTOM_TO_TOP = MARQUEE_UP,
    ScrollStatic = MARQUEE_UP,
    MARQUEE_UP = 1,

    /// <summary>
    /// 静态（天气不滚动）
    /// </summary>
    Static,

    /// <summary>
    /// 向左滚动
    /// </summary>
    MARQUEE_LEFT,

    /// <summary>
    /// 向右滚动
    /// </summary>
    MARQUEE_RIGHT,
}
