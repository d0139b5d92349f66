// Stand-in for the weather service's city lookup (a server), not the real one: it looks the name
// up in the small city list below (Chinese or English name, part of it, case ignored) and answers
// at most `number` matches in the asked language.
using System.Text.Json.Nodes;

namespace AiServiceStandIn;

public sealed class StandInWeatherCities
{
    private static readonly (string Code, string Zh, string En, string ParentZh, string ParentEn)[] Cities =
    {
        ("101010100", "北京", "Beijing", "北京", "Beijing"),
        ("101010300", "朝阳", "Chaoyang", "北京", "Beijing"),
        ("101071201", "朝阳", "Chaoyang", "朝阳", "Chaoyang"),
        ("101020100", "上海", "Shanghai", "上海", "Shanghai"),
        ("101280101", "广州", "Guangzhou", "广州", "Guangzhou"),
        ("101280601", "深圳", "Shenzhen", "深圳", "Shenzhen"),
        ("101210101", "杭州", "Hangzhou", "杭州", "Hangzhou"),
        ("101190101", "南京", "Nanjing", "南京", "Nanjing"),
        ("101270101", "成都", "Chengdu", "成都", "Chengdu"),
        ("101040100", "重庆", "Chongqing", "重庆", "Chongqing"),
        ("101200101", "武汉", "Wuhan", "武汉", "Wuhan"),
        ("101110101", "西安", "Xi'an", "西安", "Xi'an"),
        ("101030100", "天津", "Tianjin", "天津", "Tianjin"),
        ("101120201", "青岛", "Qingdao", "青岛", "Qingdao"),
    };

    /// <summary>Query location, lang (en for English names), number; answers {code, cityList}.</summary>
    public JsonObject Lookup(string location, string lang, string number)
    {
        bool english = lang?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true;
        int max = int.TryParse(number, out var n) && n > 0 ? n : 10;
        var matches = string.IsNullOrWhiteSpace(location)
            ? []
            : Cities.Where(c => c.Zh.Contains(location.Trim()) || c.En.Contains(location.Trim(), StringComparison.OrdinalIgnoreCase)).Take(max);
        var list = matches.Select(c => (JsonNode)new JsonObject
        {
            ["cityCode"] = c.Code,
            ["city"] = english ? c.En : c.Zh,
            ["parentCity"] = english ? c.ParentEn : c.ParentZh,
            ["cityString"] = english ? $"{c.En}, {c.ParentEn}, China" : $"{c.Zh}, {c.ParentZh}, 中国",
        }).ToArray();
        return new JsonObject { ["code"] = "200", ["cityList"] = new JsonArray(list) };
    }
}
