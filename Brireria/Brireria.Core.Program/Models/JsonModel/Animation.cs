/*
 * Holds animation settings. OutAnimation uses lowercase property names that Newtonsoft writes
 * unchanged, while Animation gets camelCase names from its naming strategy, so both write the keys
 * type and duration.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel;

/// <summary>
/// 页面入场动画
/// </summary>
public class InAnimation
{
}

/// <summary>
/// 出场动画
/// </summary>
public class OutAnimation
{
    public int type { get; set; }

    public int duration { get; set; }
}

/// <summary>
/// 入场动画：类型与时长（毫秒）
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Animation
{
    public int Type { get; set; }

    /// <summary>
    /// A long here, but duration in OutAnimation is an int.
    /// </summary>
    public long Duration { get; set; }
}
