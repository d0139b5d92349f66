using Newtonsoft.Json;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// JSON 序列化帮助类（Newtonsoft.Json）
/// </summary>
public static class iJsonConvert
{
    public static T? DeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json);
}
