// Stand-in for the cloud template gallery (a server), not the real one: a few templates made here
// (a Polotno page with the template's name on its background colour, and a page PNG at the design
// size and a thumbnail PNG drawn in that colour), listed by orientation and region and paged as asked.
using System.Text.Json.Nodes;
using StbImageWriteSharp;

namespace AiServiceStandIn;

public sealed class StandInTemplates
{
    private static readonly (string Id, string Name, int Width, int Height, string Region, string Color)[] Templates =
    {
        ("landscape-sale", "促销横幅", 1920, 1080, "", "#C8102E"),
        ("landscape-menu", "菜单", 1920, 1080, "", "#1F3A5F"),
        ("landscape-notice", "通知", 1280, 720, "CN", "#2E8B57"),
        ("portrait-poster", "竖版海报", 1080, 1920, "", "#6A1B9A"),
        ("portrait-guide", "导览", 720, 1280, "CN", "#EF6C00"),
        ("square-logo", "方形标识", 1080, 1080, "", "#00838F"),
    };

    private static string Orientation(int width, int height) => width == height ? "square" : height > width ? "portrait" : "landscape";

    /// <summary>Query page (from 1), pageSize, orientation, regionCode; answers {items, hasMore}.</summary>
    public (int, string, JsonNode) List(Dictionary<string, string> query, string baseUrl)
    {
        int page = int.TryParse(query.GetValueOrDefault("page"), out var p) && p > 0 ? p : 1;
        int pageSize = int.TryParse(query.GetValueOrDefault("pageSize"), out var s) && s > 0 ? s : 20;
        string orientation = query.GetValueOrDefault("orientation");
        string region = query.GetValueOrDefault("regionCode");
        var matches = Templates
            .Where(t => string.IsNullOrEmpty(orientation) || Orientation(t.Width, t.Height) == orientation)
            .Where(t => t.Region == "" || string.IsNullOrEmpty(region) || string.Equals(t.Region, region, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var items = matches.Skip((page - 1) * pageSize).Take(pageSize).Select(t => (JsonNode)Item(t, baseUrl)).ToArray();
        return (0, "ok", new JsonObject { ["items"] = new JsonArray(items), ["hasMore"] = page * pageSize < matches.Count });
    }

    /// <summary>One template with its page as Polotno JSON text; 404 for an unknown id.</summary>
    public (int, string, JsonNode) Detail(string id, string baseUrl)
    {
        var t = Templates.FirstOrDefault(x => x.Id == id);
        if (t.Id == null)
        {
            return (404, "no such template", null);
        }
        var item = Item(t, baseUrl);
        item["pageImageUrl"] = $"{baseUrl}/template/{t.Id}/page.png";
        item["polotno"] = new JsonObject
        {
            ["width"] = t.Width,
            ["height"] = t.Height,
            ["pages"] = new JsonArray(new JsonObject
            {
                ["id"] = t.Id,
                ["background"] = t.Color,
                ["children"] = new JsonArray(new JsonObject
                {
                    ["id"] = t.Id + "-title", ["type"] = "text", ["text"] = t.Name, ["x"] = t.Width / 10, ["y"] = t.Height / 3,
                    ["width"] = t.Width * 8 / 10, ["height"] = t.Height / 4, ["fontSize"] = t.Height / 8, ["fill"] = "#FFFFFF",
                }),
            }),
        }.ToJsonString();
        return (0, "ok", item);
    }

    /// <summary>A PNG of the template's size divided by scale (1 the page, 10 the thumbnail) in its colour; null for an unknown id.</summary>
    public byte[] Image(string id, int scale)
    {
        var t = Templates.FirstOrDefault(x => x.Id == id);
        if (t.Id == null)
        {
            return null;
        }
        int width = t.Width / scale, height = t.Height / scale;
        var rgb = Convert.FromHexString(t.Color[1..]);
        var pixels = new byte[width * height * 3];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = rgb[i % 3];
        }
        using var stream = new MemoryStream();
        new ImageWriter().WritePng(pixels, width, height, ColorComponents.RedGreenBlue, stream);
        return stream.ToArray();
    }

    private static JsonObject Item((string Id, string Name, int Width, int Height, string Region, string Color) t, string baseUrl) => new()
    {
        ["id"] = t.Id, ["name"] = t.Name, ["orientation"] = Orientation(t.Width, t.Height), ["width"] = t.Width, ["height"] = t.Height,
        ["thumbnailUrl"] = $"{baseUrl}/template/{t.Id}/thumbnail.png",
    };
}
