// Stand-in for the cloud AI agent's picture generation (a server), not the real model: it paints a
// PNG of the requested size from the prompt itself (a left-to-right gradient between two colours
// taken from the prompt's hash), keeps it and serves it back by id.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using StbImageWriteSharp;

namespace AiServiceStandIn;

public sealed class StandInAiAgent
{
    private const int MaxSide = 1920;

    private readonly ConcurrentDictionary<long, byte[]> _images = new();
    private long _lastId;

    /// <summary>Body {prompt, width, height}; answers {id, url, width, height}, or 400 for a blank prompt or a bad size.</summary>
    public (int, string, JsonNode) Generate(JsonNode body, string baseUrl)
    {
        string prompt = (string)body?["prompt"];
        int width = (int?)body?["width"] ?? 0, height = (int?)body?["height"] ?? 0;
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return (400, "prompt is required", null);
        }
        if (width < 1 || height < 1 || width > MaxSide || height > MaxSide)
        {
            return (400, $"width and height must be 1..{MaxSide}", null);
        }
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(prompt));
        var pixels = new byte[width * height * 3];
        for (int x = 0; x < width; x++)
        {
            for (int c = 0; c < 3; c++)
            {
                byte value = (byte)(hash[c] + (hash[c + 3] - hash[c]) * x / Math.Max(1, width - 1));
                for (int y = 0; y < height; y++)
                {
                    pixels[(y * width + x) * 3 + c] = value;
                }
            }
        }
        using var stream = new MemoryStream();
        new ImageWriter().WritePng(pixels, width, height, ColorComponents.RedGreenBlue, stream);
        long id = Interlocked.Increment(ref _lastId);
        _images[id] = stream.ToArray();
        return (0, "ok", new JsonObject { ["id"] = id, ["url"] = $"{baseUrl}/ai/agent/image/{id}.png", ["width"] = width, ["height"] = height });
    }

    /// <summary>A generated picture, or null for an unknown id.</summary>
    public byte[] Image(long id) => _images.TryGetValue(id, out var png) ? png : null;
}
