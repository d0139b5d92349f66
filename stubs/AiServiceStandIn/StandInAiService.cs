// Stand-in for the cloud AI beautify service (a server), not the service itself: it restyles
// nothing. On its address it takes a submitted page (Polotno JSON), reports the task running one
// step further on each status query and then done, with a result built from the page it was given:
// the same layers, placed by the chosen composition, image sources served back from here, text in
// the chosen style's colour. Deleting a task drops it and its images. It also serves the style list
// and, through StandInCloudSignIn, the sign-in, through StandInTemplates the template gallery,
// through StandInWeatherCities the weather city lookup and through StandInAiAgent the AI agent's
// pictures; everything but sign-in, images and the city lookup needs its token.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AiServiceStandIn;

public sealed class StandInAiService : IAsyncDisposable
{
    public const int DefaultPort = 16680;

    /// <summary>Status queries that report "running" before a task is done.</summary>
    public const int StepCount = 3;

    private const int StatusRunning = 2;
    private const int StatusCompleted = 5;

    private static readonly (string Id, string Name, string Color)[] Styles =
    {
        ("fresh", "清新", "#2E8B57"),
        ("business", "商务", "#1F3A5F"),
        ("festive", "喜庆", "#C8102E"),
    };

    private static readonly (string Id, string Name)[] Compositions =
    {
        ("centered", "居中"),
        ("left", "靠左"),
    };

    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<long, History> _histories = new();
    private long _lastId;

    private StandInAiService(WebApplication app)
    {
        _app = app;
    }

    public StandInCloudSignIn SignIn { get; } = new();

    public StandInTemplates Templates { get; } = new();

    public StandInWeatherCities WeatherCities { get; } = new();

    public StandInAiAgent Agent { get; } = new();

    /// <summary>http://address:port, the port as bound (port 0 picks a free one).</summary>
    public string BaseUrl { get; private set; }

    public static async Task<StandInAiService> StartAsync(string address = "127.0.0.1", int port = DefaultPort)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Parse(address), port));
        var app = builder.Build();
        var service = new StandInAiService(app);
        app.MapPost("/cloud/login", async context => await WriteAsync(context, service.SignIn.SignIn(await ReadAsync(context))));
        app.MapGet("/ai/resource/{id:long}/{index:int}", service.ServeImage);
        app.MapGet("/ai/beautify/styles", context => service.Authorized(context, () => StyleList()));
        app.MapPost("/ai/beautify/submit", async context =>
        {
            var body = await ReadAsync(context);
            await service.Authorized(context, () => service.Submit(body, $"{context.Request.Scheme}://{context.Request.Host}"));
        });
        app.MapGet("/ai/history/{id:long}", context => service.Authorized(context, () => service.Query(Id(context))));
        app.MapDelete("/ai/history/{id:long}", context => service.Authorized(context, () => service.Delete(Id(context))));
        app.MapGet("/template/list", context => service.Authorized(context, () => service.Templates.List(
            context.Request.Query.ToDictionary(q => q.Key, q => (string)q.Value), BaseOf(context))));
        app.MapGet("/template/{id}", context => service.Authorized(context, () => service.Templates.Detail((string)context.Request.RouteValues["id"], BaseOf(context))));
        app.MapGet("/template/{id}/{image}.png", async context =>
        {
            var png = service.Templates.Image((string)context.Request.RouteValues["id"], (string)context.Request.RouteValues["image"] == "page" ? 1 : 10);
            context.Response.StatusCode = png == null ? StatusCodes.Status404NotFound : StatusCodes.Status200OK;
            context.Response.ContentType = "image/png";
            await context.Response.Body.WriteAsync(png ?? []);
        });
        app.MapGet("/weather/city/lookup", context =>
        {
            var q = context.Request.Query;
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(service.WeatherCities.Lookup(q["location"], q["lang"], q["number"]).ToJsonString());
        });
        app.MapPost("/ai/agent/image", async context =>
        {
            var body = await ReadAsync(context);
            await service.Authorized(context, () => service.Agent.Generate(body, BaseOf(context)));
        });
        app.MapGet("/ai/agent/image/{id:long}.png", async context =>
        {
            var png = service.Agent.Image(Id(context));
            context.Response.StatusCode = png == null ? StatusCodes.Status404NotFound : StatusCodes.Status200OK;
            context.Response.ContentType = "image/png";
            await context.Response.Body.WriteAsync(png ?? []);
        });
        await app.StartAsync();
        service.BaseUrl = app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>().Addresses.First();
        return service;
    }

    /// <summary>Completes when the process is asked to stop (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static string BaseOf(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

    private static long Id(HttpContext context) => long.Parse((string)context.Request.RouteValues["id"]);

    private Task Authorized(HttpContext context, Func<(int, string, JsonNode)> answer)
    {
        if (!SignIn.IsSignedIn(context.Request.Headers.Authorization))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return WriteAsync(context, (401, "not signed in", null));
        }
        return WriteAsync(context, answer());
    }

    private static (int, string, JsonNode) StyleList()
    {
        var styles = new JsonArray(Styles.Select(s => (JsonNode)new JsonObject { ["id"] = s.Id, ["displayName"] = s.Name }).ToArray());
        var compositions = new JsonArray(Compositions.Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["displayName"] = c.Name }).ToArray());
        return (0, "ok", new JsonObject { ["styles"] = styles, ["compositions"] = compositions });
    }

    /// <summary>Body {polotno, timeZone, styleId, compositionId, prompt}; answers {id, status, step}.</summary>
    private (int, string, JsonNode) Submit(JsonNode body, string baseUrl)
    {
        JsonNode design = JsonNode.Parse((string)body?["polotno"] ?? "null");
        var page = design?["pages"]?[0];
        var children = page?["children"]?.AsArray();
        if (children == null || children.Count == 0)
        {
            return (400, "the page has no layers", null);
        }
        string styleId = (string)body["styleId"];
        var style = string.IsNullOrEmpty(styleId) || styleId == "auto"
            ? Styles[children.Count % Styles.Length]
            : Styles.FirstOrDefault(s => s.Id == styleId);
        string compositionId = (string)body["compositionId"];
        if (style.Id == null || (compositionId != null && Compositions.All(c => c.Id != compositionId)))
        {
            return (400, "unknown style or composition", null);
        }

        var history = new History { Id = Interlocked.Increment(ref _lastId) };
        double canvasWidth = (double?)design["width"] ?? 0;
        var layers = new JsonArray();
        foreach (var child in children)
        {
            double width = (double?)child["width"] ?? 0;
            var layer = new JsonObject
            {
                ["id"] = (string)child["id"],
                ["type"] = (string)child["type"],
                ["left"] = compositionId switch { "centered" => (canvasWidth - width) / 2, "left" => 0, _ => (double?)child["x"] ?? 0 },
                ["top"] = (double?)child["y"] ?? 0,
                ["width"] = width,
                ["height"] = (double?)child["height"] ?? 0,
            };
            string src = (string)child["src"];
            if (src != null)
            {
                layer["src"] = ServeBack(history, src, baseUrl);
            }
            if (child["text"] != null)
            {
                layer["text"] = (string)child["text"];
                layer["font"] = (string)child["fontFamily"];
                layer["fontSize"] = (double?)child["fontSize"];
                layer["color"] = style.Color;
            }
            layers.Add(layer);
        }
        history.ResultData = new JsonObject
        {
            ["width"] = design["width"]?.DeepClone(),
            ["height"] = design["height"]?.DeepClone(),
            ["fonts"] = new JsonArray(),
            ["layers"] = layers,
        }.ToJsonString();
        _histories[history.Id] = history;
        return (0, "ok", new JsonObject { ["id"] = history.Id, ["status"] = StatusRunning, ["step"] = 0 });
    }

    /// <summary>A data URI image is kept here and served back; any other source stays as it is.</summary>
    private static string ServeBack(History history, string src, string baseUrl)
    {
        const string marker = ";base64,";
        int at = src.IndexOf(marker, StringComparison.Ordinal);
        if (!src.StartsWith("data:", StringComparison.Ordinal) || at < 0)
        {
            return src;
        }
        history.Images.Add((Convert.FromBase64String(src[(at + marker.Length)..]), src[5..at]));
        return $"{baseUrl}/ai/resource/{history.Id}/{history.Images.Count - 1}";
    }

    /// <summary>Each query moves a running task one step on; after StepCount steps it is done.</summary>
    private (int, string, JsonNode) Query(long id)
    {
        if (!_histories.TryGetValue(id, out var history))
        {
            return (404, "no such task", null);
        }
        lock (history)
        {
            if (history.Step < StepCount)
            {
                history.Step++;
                return (0, "ok", new JsonObject
                {
                    ["id"] = id, ["status"] = StatusRunning, ["step"] = history.Step, ["stepTitle"] = $"step {history.Step}/{StepCount}",
                });
            }
        }
        return (0, "ok", new JsonObject { ["id"] = id, ["status"] = StatusCompleted, ["resultData"] = history.ResultData });
    }

    private (int, string, JsonNode) Delete(long id)
    {
        return _histories.TryRemove(id, out _) ? (0, "ok", null) : (404, "no such task", null);
    }

    private async Task ServeImage(HttpContext context)
    {
        int index = int.Parse((string)context.Request.RouteValues["index"]);
        if (!_histories.TryGetValue(Id(context), out var history) || index >= history.Images.Count)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        var (bytes, contentType) = history.Images[index];
        context.Response.ContentType = contentType;
        await context.Response.Body.WriteAsync(bytes);
    }

    private static async Task<JsonNode> ReadAsync(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body);
        string text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    private static Task WriteAsync(HttpContext context, (int Code, string Message, JsonNode Data) answer)
    {
        if (answer.Code == 404)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
        }
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(new JsonObject { ["code"] = answer.Code, ["message"] = answer.Message, ["data"] = answer.Data }.ToJsonString());
    }

    private sealed class History
    {
        public long Id { get; init; }
        public int Step { get; set; }
        public string ResultData { get; set; }
        public List<(byte[] Bytes, string ContentType)> Images { get; } = new();
    }
}
