using Newtonsoft.Json;

namespace Brireria.Base.TrackingPoint.Models.Properties;

/// <summary>
/// 一条埋点事件的属性：字段名到值，写日志时序列化为 JSON
/// </summary>
public class TrackingProperties
{
    public Dictionary<string, object?> Values { get; } = new();

    public TrackingProperties Set(string name, object? value)
    {
        Values[name] = value;
        return this;
    }

    public override string ToString() => JsonConvert.SerializeObject(Values);
}
