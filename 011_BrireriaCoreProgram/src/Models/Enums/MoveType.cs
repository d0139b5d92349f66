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
    /// 向上滚动
    /// </summary>
    MARQUEE_UP,
    BOTTOM_TO_TOP = MARQUEE_UP,
    ScrollStatic = MARQUEE_UP,

    /// <summary>
    /// 逆时针（边框流水）
    /// </summary>
    ANTI_CLOCK_WISE,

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
