// Stand-in for an LED controller (a device): the device control requests of its state. Play, pause
// and resume act on its programs by identifier (a USB plug-and-play program, source 4, plays only by
// itself and refuses them); the AP takes power modes 0 and 1 only; each change the PC makes is kept as an operation log line, and the
// alarm log holds what tests put into "log/alarm".
using System.Text.Json.Nodes;

namespace DeviceStandIn;

public sealed partial class DeviceState
{
    public const int UsbProgramCode = 3101;

    private void AddControlActions()
    {
        _root["log"] = new JsonObject { ["operation"] = new JsonArray(), ["alarm"] = new JsonArray() };
        _actions["play/start"] = (body, _) => Play(body, from: null, to: 1);
        _actions["play/pause"] = (body, _) => Play(body, from: 1, to: 2);
        _actions["play/resume"] = (body, _) => Play(body, from: 2, to: 1);
        _actions["network/ap/power/set"] = (body, _) => (int?)body?["value"] is 0 or 1
            ? SetAndAnswerTrue("network/ap/power", body)
            : new Reply(4, "unsupported ap power mode", null);
        _actions["log/operation/get"] = (_, query) => ListLog("log/operation", query);
        _actions["log/alarm/get"] = (_, query) => ListLog("log/alarm", query);
    }

    private JsonObject _playEvent;

    /// <summary>Raised after a play, pause or resume, with the play_status push (playType 1 playing, 4 paused).</summary>
    public event Action<JsonNode> PlayChanged;

    private Reply Play(JsonNode body, int? from, int to)
    {
        string identifier = (string)body?["identifier"];
        var program = Programs.FirstOrDefault(p => (string)p["identifier"] == identifier);
        if (program == null)
        {
            return new Reply(1, "program not found: " + identifier, null);
        }

        if ((int)program["source"] == 4)
        {
            return new Reply(UsbProgramCode, "usb plug-and-play program can't be played by hand", null);
        }

        if (from != null && (int)program["statusCode"] != from)
        {
            return new Reply(2, $"program {identifier} is not in state {from}", null);
        }

        // One program plays at a time.
        foreach (var other in Programs)
        {
            other["statusCode"] = 0;
        }

        program["statusCode"] = to;
        _playEvent = new JsonObject { ["id"] = (string)program["id"], ["identifier"] = identifier, ["name"] = (string)program["name"], ["type"] = (int)program["source"], ["playType"] = to == 1 ? 1 : 4 };
        return Reply.Ok(null);
    }

    private void RecordOperation(string path, Reply reply)
    {
        bool isChange = path.EndsWith("/set") || _actions.ContainsKey(path) && !path.EndsWith("/get") && !path.StartsWith("log/");
        if (reply.Code == 0 && isChange && Find("log/operation") is JsonArray log)
        {
            log.Add(new JsonObject { ["time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["content"] = path });
        }
    }

    /// <summary>The newest lines first, a page of them (page from 1).</summary>
    private Reply ListLog(string path, IDictionary<string, string> query)
    {
        int page = query.TryGetValue("page", out var p) && int.TryParse(p, out var pv) ? Math.Max(pv, 1) : 1;
        int pageSize = query.TryGetValue("pageSize", out var s) && int.TryParse(s, out var sv) ? Math.Max(sv, 1) : 20;
        var lines = (Find(path)?.AsArray() ?? new JsonArray()).Reverse().ToList();
        return Reply.Ok(new JsonObject
        {
            ["total"] = lines.Count,
            ["logs"] = new JsonArray(lines.Skip((page - 1) * pageSize).Take(pageSize).Select(x => x.DeepClone()).ToArray()),
        });
    }
}
