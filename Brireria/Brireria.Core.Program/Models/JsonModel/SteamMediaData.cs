/*
 * Stream media metadata wraps a SteamMediaModel that holds the stream URL. ModelData is created on
 * construction, while the URL itself starts null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel;

/// <summary>
/// 流媒体的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class SteamMediaData
{
    public SteamMediaModel ModelData { get; set; } = new SteamMediaModel();
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class SteamMediaModel
{
    /// <summary>
    /// 流地址
    /// </summary>
    public string Url { get; set; }
}
