using Brireria.Core.Program.Model.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.Reflection;

namespace Brireria.Core.Program.Manager.Publish;

/// <summary>
/// 发布协议的序列化：节目里只供本机编辑、导入用的字段（设备来源、导入状态）不下发给设备
/// </summary>
public class PublishContractResolver : DefaultContractResolver
{
    private static readonly HashSet<string> LocalOnlyPlayListProperties = new HashSet<string>
    {
        nameof(PlayListData.RisplayScreen),
        nameof(PlayListData.Series),
        nameof(PlayListData.Equipment),
        nameof(PlayListData.ImportBySn),
        nameof(PlayListData.ImportTaskStatus),
        nameof(PlayListData.ImportTaskFailCode),
    };

    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        JsonProperty property = base.CreateProperty(member, memberSerialization);
        if (typeof(PlayListData).IsAssignableFrom(member.DeclaringType) && LocalOnlyPlayListProperties.Contains(member.Name))
        {
            property.ShouldSerialize = _ => false;
        }
        return property;
    }
}
