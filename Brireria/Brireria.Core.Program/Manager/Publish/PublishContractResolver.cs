using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Manager.Publish;

/// <summary>
/// 发布协议文件的序列化约定
/// </summary>
public class PublishContractResolver : DefaultContractResolver
{
}
