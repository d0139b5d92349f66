// Stand-in for the native over-spec media engine behind CbbOfSpecMedia (media parsing, the
// over-spec rule engine, transcoding, rotation and the split check). It answers the six entry
// points through the same callbacks: code 0 and a UTF-8 JSON or progress text on success. It
// reads MP4 headers for the media information, rules against a fixed 4K limit, and "transcodes"
// and "rotates" by copying the source file to the requested output.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace SpecMedia;

public static class SpecMediaLibrary
{
    /// <summary>The code the engine reports when a transcode was cancelled.</summary>
    public const int CancelledCode = 772;

    /// <summary>The return value of a cancelled rotation.</summary>
    public const int RotateCancelledCode = -3;

    private const int MaxWidth = 3840;
    private const int MaxHeight = 2160;
    private const int MaxWindowCount = 4;
    private const int SplitWidth = 4096;
    private static readonly string[] SupportedCodecs = { "h264", "h265" };

    private static volatile bool _cancelRequested;

    public static int GetSpecMediaInfoParseExp(string mediaPath, Action<int, IntPtr> callback)
    {
        JsonObject? info = File.Exists(mediaPath) ? ReadMp4Info(mediaPath) : null;
        if (info == null)
        {
            return Answer(callback, 1, "");
        }
        return Answer(callback, 0, new JsonObject { ["mediaInfo"] = info }.ToJsonString());
    }

    /// <summary>
    /// Marks each video over the 4K limit or in a codec other than H.264/H.265, with a target
    /// scaled into the limit in H.264/mp4, and counts the video windows of each page against 4.
    /// </summary>
    public static int OverSpecProgramRulingExp(string programJson, Action<int, IntPtr> callback)
    {
        JsonObject? program = JsonNode.Parse(programJson) as JsonObject;
        if (program == null)
        {
            return Answer(callback, 1, "");
        }
        bool overSpec = false;
        foreach (JsonNode? page in program["PageItems"] as JsonArray ?? new JsonArray())
        {
            JsonObject pageInfo = page!["PageInfo"]!.AsObject();
            JsonArray windows = pageInfo["WindowInfoList"] as JsonArray ?? new JsonArray();
            pageInfo["overSpecThroughput"] = new JsonObject { ["maxWindowCount"] = MaxWindowCount, ["ActualWindowCount"] = windows.Count };
            overSpec |= windows.Count > MaxWindowCount;
            foreach (JsonNode? window in windows)
            {
                var targets = new JsonArray();
                foreach (JsonNode? media in window!["MediaInfos"] as JsonArray ?? new JsonArray())
                {
                    JsonObject? target = RuleMedia(media!.AsObject());
                    if (target != null)
                    {
                        targets.Add(target);
                    }
                }
                window["OverSpecInfos"] = targets;
                overSpec |= targets.Count > 0;
            }
        }
        program["OverSpec"] = overSpec;
        return Answer(callback, 0, program.ToJsonString());
    }

    public static int SpecMediaTranscodingExp(string requestJson, Action<int, IntPtr> callback)
    {
        JsonNode? request = JsonNode.Parse(requestJson);
        string? input = request?["inputFilePath"]?.GetValue<string>();
        string? output = request?["outputFilePath"]?.GetValue<string>();
        if (_cancelRequested)
        {
            _cancelRequested = false;
            return Answer(callback, CancelledCode, "");
        }
        if (input == null || output == null || !Copy(input, output))
        {
            return Answer(callback, 1, "");
        }
        Answer(callback, 0, "50");
        return Answer(callback, 0, "100");
    }

    public static int CancelMediaTranscoding(bool cancel, Action<int, IntPtr> callback)
    {
        _cancelRequested = cancel;
        return Answer(callback, 0, "");
    }

    public static int RotateVideoExp(string input, int angle, int mode, string output, Action<int, IntPtr> callback)
    {
        if (_cancelRequested)
        {
            _cancelRequested = false;
            return RotateCancelledCode;
        }
        if (!Copy(input, output))
        {
            return 1;
        }
        Answer(callback, 0, "{\"status\":\"completed\",\"progress\":100}");
        return 0;
    }

    /// <summary>
    /// A video wider than the split width is scaled so its area fits 4096 x 2160; the answer is
    /// the media information with the new size.
    /// </summary>
    public static int CheckSplitVideoMediaInfo(string mediaInfoJson, Action<int, IntPtr> callback)
    {
        JsonObject? media = JsonNode.Parse(mediaInfoJson)?["mediaInfo"] as JsonObject;
        if (media == null || !int.TryParse((string?)media["Width"], out int width) || !int.TryParse((string?)media["Height"], out int height))
        {
            return Answer(callback, 1, "");
        }
        if (width > SplitWidth)
        {
            double scale = Math.Min(1, Math.Sqrt((double)SplitWidth * MaxHeight / ((double)width * height)));
            media["Width"] = Even(width * scale).ToString();
            media["Height"] = Even(height * scale).ToString();
        }
        return Answer(callback, 0, new JsonObject { ["mediaInfo"] = media.DeepClone() }.ToJsonString());
    }

    private static JsonObject? RuleMedia(JsonObject media)
    {
        int.TryParse((string?)media["Width"], out int width);
        int.TryParse((string?)media["Height"], out int height);
        string codec = ((string?)media["Codec"] ?? "").ToLowerInvariant();
        var codes = new JsonArray();
        JsonObject target = media.DeepClone().AsObject();
        if (width > MaxWidth || height > MaxHeight)
        {
            double scale = Math.Min((double)MaxWidth / width, (double)MaxHeight / height);
            target["Width"] = Even(width * scale).ToString();
            target["Height"] = Even(height * scale).ToString();
            codes.Add(1);
        }
        if (!SupportedCodecs.Contains(codec))
        {
            target["Codec"] = "h264";
            target["Postfix"] = "mp4";
            codes.Add(2);
        }
        if (codes.Count == 0)
        {
            return null;
        }
        target["overSpecErrorCode"] = codes;
        return target;
    }

    /// <summary>
    /// Width and height from the first track header with a picture size, the codec from the
    /// first sample description, the byte rate (kbit/s) from the file size and the movie length.
    /// </summary>
    private static JsonObject? ReadMp4Info(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        int width = 0, height = 0;
        for (int at = Find(data, "tkhd", 0); at >= 0 && width == 0; at = Find(data, "tkhd", at + 4))
        {
            int offset = at + 4 + (data[at + 4] == 1 ? 88 : 76);
            if (offset + 8 <= data.Length)
            {
                width = ReadInt(data, offset) >> 16;
                height = ReadInt(data, offset + 4) >> 16;
            }
        }
        if (width == 0 || height == 0)
        {
            return null;
        }
        int stsd = Find(data, "stsd", 0);
        string fourcc = stsd >= 0 && stsd + 20 <= data.Length ? Encoding.ASCII.GetString(data, stsd + 16, 4) : "";
        string codec = fourcc switch { "avc1" => "h264", "hvc1" or "hev1" => "h265", _ => fourcc.Trim() };
        int mvhd = Find(data, "mvhd", 0);
        long byteRate = 0;
        if (mvhd >= 0 && data[mvhd + 4] == 0 && mvhd + 24 <= data.Length)
        {
            int timescale = ReadInt(data, mvhd + 16);
            int duration = ReadInt(data, mvhd + 20);
            byteRate = timescale > 0 && duration > 0 ? data.LongLength * 8 / 1000 * timescale / duration : 0;
        }
        return new JsonObject
        {
            ["MediaPath"] = path,
            ["Width"] = width.ToString(),
            ["Height"] = height.ToString(),
            ["Codec"] = codec,
            ["Postfix"] = Path.GetExtension(path).TrimStart('.').ToLowerInvariant(),
            ["ByteRate"] = byteRate.ToString(),
            ["FramesPerSecond"] = "",
        };
    }

    private static int Find(byte[] data, string type, int from)
    {
        byte[] pattern = Encoding.ASCII.GetBytes(type);
        for (int i = from; i <= data.Length - pattern.Length; i++)
        {
            if (data.AsSpan(i, pattern.Length).SequenceEqual(pattern))
            {
                return i;
            }
        }
        return -1;
    }

    private static int ReadInt(byte[] data, int offset) =>
        data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];

    private static int Even(double value) => Math.Max(2, (int)value / 2 * 2);

    private static bool Copy(string input, string output)
    {
        if (!File.Exists(input))
        {
            return false;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        File.Copy(input, output, true);
        return true;
    }

    private static int Answer(Action<int, IntPtr> callback, int code, string text)
    {
        IntPtr res = Marshal.StringToCoTaskMemUTF8(text);
        try
        {
            callback?.Invoke(code, res);
        }
        finally
        {
            Marshal.FreeCoTaskMem(res);
        }
        return code;
    }
}
