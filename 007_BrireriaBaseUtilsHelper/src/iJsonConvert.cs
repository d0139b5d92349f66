using Newtonsoft.Json;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// JSON 序列化帮助类（Newtonsoft.Json）
/// </summary>
public static class iJsonConvert
{
    public static T? DeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json);

    /// <summary>
    /// 深拷贝：序列化后再反序列化
    /// </summary>
    public static T? CopyObject<T>(this T? value) => value == null ? default : DeserializeObject<T>(JsonConvert.SerializeObject(value));
}
