using Newtonsoft.Json;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// JSON 序列化帮助类（Newtonsoft.Json）
/// </summary>
public static class iJsonConvert
{
    public static T? DeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json);

    public static string SerializeObject(object? value, Formatting formatting = Formatting.None) => JsonConvert.SerializeObject(value, formatting);

    /// <summary>
    /// 深拷贝：序列化后再反序列化，失败时返回 default
    /// </summary>
    public static T? CopyObject<T>(this T? value)
    {
        try
        {
            // Null returns default without serializing. The copy is deserialized as the declared
            // T, so data held only by a derived runtime type is lost.
            return value == null ? default : DeserializeObject<T>(SerializeObject(value));
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
