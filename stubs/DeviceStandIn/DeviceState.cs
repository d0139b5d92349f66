// Stand-in for an LED controller (a device): one controller's state in memory, and the answer to
// each request computed from it. A path ".../get" reads the node at the path before it, ".../set"
// replaces it, ".../existed" tells whether it is there; the actions below change the state. A node
// that is missing (a module not fitted) answers code 19. Starting the live log or an upgrade raises
// an event; StandInDevice does the connecting and the timed steps. A published
// program's files arrive in chunks and are kept in memory; "program/files" tells each file's size,
// bytes received and, once complete, the MD5 of what arrived.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DeviceStandIn;

public sealed record Reply(int Code, string Message, JsonNode Data)
{
    public static Reply Ok(JsonNode data) => new(0, "success", data);
}

public sealed partial class DeviceState
{
    public const int NotExistedCode = 19;

    private readonly object _lock = new();
    private readonly JsonObject _root;
    private readonly Dictionary<string, Func<JsonNode, IDictionary<string, string>, Reply>> _actions;
    private readonly Dictionary<string, MemoryStream> _fileData = new();

    public DeviceState(StandInSettings settings)
    {
        _root = JsonNode.Parse(DefaultState.Replace("$ADDRESS", settings.Address)).AsObject();
        _actions = new()
        {
            ["network/wifi/connect"] = (body, _) => Connect(body),
            ["network/wifi/disconnect"] = (body, _) => SetWifiState(body, from: 1, to: 2),
            ["network/wifi/forget"] = (body, _) => SetWifiState(body, from: null, to: 0),
            ["network/detection/check"] = (body, _) => CheckDetection(body),
            ["program/list/get"] = (_, query) => ListPrograms(query),
            ["program/counts/get"] = (_, _) => Reply.Ok(new JsonObject { ["total"] = Programs.Count }),
            ["program/delete"] = (body, _) => DeletePrograms(p => body?["ids"]?.AsArray().Any(id => (string)id == (string)p["id"]) == true),
            ["program/deleteall"] = (_, _) => DeletePrograms(_ => true),
            ["program/deleteidle"] = (_, _) => DeletePrograms(p => (int)p["statusCode"] == 0),
            ["program/playstate/get"] = (_, _) => Reply.Ok(Programs.FirstOrDefault(p => (int)p["statusCode"] != 0)?.DeepClone() ?? new JsonObject { ["statusCode"] = 0 }),
            ["program/file/upload"] = (body, _) => ReceiveFileChunk(body),
            ["program/publish"] = (body, _) => AddPublishedProgram(body),
            ["traffic/log/start"] = (body, _) => SetAndAnswerTrue("traffic/log", body),
            ["traffic/log/stop"] = (_, _) => SetAndAnswerTrue("traffic/log", null),
            ["sys/log/clear"] = (_, _) => SetAndAnswerTrue("traffic/logLines", new JsonArray()),
            ["tbsdk/start"] = (body, _) => SetTbSdk(body, true),
            ["tbsdk/stop"] = (_, _) => SetTbSdk(null, false),
            ["sys/login"] = (body, _) => Login(body),
            ["sys/discovery"] = (_, _) => Discover(settings),
            ["sys/logout"] = (_, _) => SetAndAnswerTrue("sys/token", null),
            ["sys/alias/set"] = (body, _) => SetAlias(body),
            ["sys/password/modify"] = (body, _) => ModifyPassword(body),
            ["screen/resolution/set"] = (body, _) => SetResolution(body),
            ["upgrade/file/upload"] = (body, query) => ReceivePackage(body, query),
            ["upgrade/start"] = (body, _) => StartUpgrade("upgrade/state", body, needsPackage: true),
            ["upgrade/ota/start"] = (body, _) => StartUpgrade("upgrade/ota/state", body, needsPackage: false),
        };
        AddControlActions();
    }

    /// <summary>Raised after a network setting changed, for the device_net push.</summary>
    public event Action NetworkChanged;

    /// <summary>Raised after the live log was started or stopped (traffic/log holds the PC's server or null).</summary>
    public event Action LogChanged;

    /// <summary>Raised when an upgrade starts: the state path it reports under, and the upgrade command.</summary>
    public event Action<string, JsonNode> UpgradeStarted;

    /// <summary>While true the device is restarting and answers nothing.</summary>
    public bool IsRestarting { get; set; }

    private JsonArray Programs => _root["program"]["programInfos"].AsArray();

    /// <summary>A copy of the node at path ("a/b/c"), or null when it is not there.</summary>
    public JsonNode Get(string path)
    {
        lock (_lock)
        {
            return Find(path)?.DeepClone();
        }
    }

    /// <summary>Puts (or with null removes) the node at path, e.g. to fit or remove a module.</summary>
    public void Set(string path, JsonNode value)
    {
        lock (_lock)
        {
            int split = path.LastIndexOf('/');
            var parent = split < 0 ? _root : Find(path[..split]).AsObject();
            string name = path[(split + 1)..];
            if (value == null)
            {
                parent.Remove(name);
            }
            else
            {
                parent[name] = value.DeepClone();
            }
        }
    }

    public Reply Handle(string path, JsonNode body, IDictionary<string, string> query)
    {
        Reply reply;
        lock (_lock)
        {
            reply = HandleLocked(path, body, query);
            RecordOperation(path, reply);
        }

        bool changesNetwork = path.StartsWith("network/") && (path.EndsWith("/set") || path.StartsWith("network/wifi/") && _actions.ContainsKey(path));
        if (reply.Code == 0 && changesNetwork)
        {
            NetworkChanged?.Invoke();
        }

        if (reply.Code == 0 && path.StartsWith("play/"))
        {
            PlayChanged?.Invoke(_playEvent);
        }

        if (reply.Code == 0 && path.StartsWith("traffic/log/"))
        {
            LogChanged?.Invoke();
        }

        if (reply.Code == 0 && path.StartsWith("upgrade/") && path.EndsWith("/start"))
        {
            UpgradeStarted?.Invoke(path.Replace("/start", "/state"), body);
        }

        return reply;
    }

    private Reply HandleLocked(string path, JsonNode body, IDictionary<string, string> query)
    {
        if (_actions.TryGetValue(path, out var action))
        {
            return action(body, query);
        }

        int split = path.LastIndexOf('/');
        string resource = split < 0 ? string.Empty : path[..split];
        string verb = path[(split + 1)..];
        switch (verb)
        {
            case "existed":
                return Reply.Ok(new JsonObject { ["isExisted"] = Find(resource) != null });
            case "get":
                var node = Find(resource);
                return node == null ? NotExisted(resource) : Reply.Ok(node.DeepClone());
            case "set":
                int parentSplit = resource.LastIndexOf('/');
                if (parentSplit < 0 || Find(resource[..parentSplit]) is not JsonObject parent)
                {
                    return NotExisted(resource);
                }

                parent[resource[(parentSplit + 1)..]] = body?.DeepClone() ?? new JsonObject();
                return Reply.Ok(body?.DeepClone());
            default:
                return new Reply(404, "unknown request " + path, null);
        }
    }

    private JsonNode Find(string path)
    {
        JsonNode node = _root;
        foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            node = node switch
            {
                JsonObject obj => obj[name],
                JsonArray array when int.TryParse(name, out int index) && index < array.Count => array[index],
                _ => null
            };
            if (node == null)
            {
                return null;
            }
        }

        return node;
    }

    private static Reply NotExisted(string resource) => new(NotExistedCode, resource + " not existed", null);

    private JsonArray WifiList => Find("network/wifi/list/wifiList")?.AsArray();

    private Reply Connect(JsonNode body)
    {
        string ssid = (string)body?["ssid"];
        string password = (string)body?["password"];
        var wifi = WifiList?.FirstOrDefault(x => (string)x["ssid"] == ssid);
        if (wifi == null && (bool?)body?["hiddenSSID"] == true)
        {
            // A hidden network is added as the PC names it.
            wifi = new JsonObject { ["ssid"] = ssid, ["security"] = (string)body["security"] ?? "NONE", ["level"] = 0, ["state"] = 0 };
            WifiList.Add(wifi);
        }

        if (wifi == null)
        {
            return new Reply(1, "wifi not found: " + ssid, null);
        }

        // 0 unsaved, 1 connected, 2 saved, 3 connecting: an unsaved secured network needs its
        // password; a saved one joins with its saved password, or with the one sent if that matches.
        bool secured = (string)wifi["security"] != "NONE";
        string saved = (string)wifi["password"];
        if (secured && ((int)wifi["state"] == 0 ? string.IsNullOrEmpty(password) : !string.IsNullOrEmpty(password) && saved != null && password != saved))
        {
            return new Reply(2, "wrong or missing password: " + ssid, null);
        }

        foreach (var other in WifiList.Where(x => (int)x["state"] == 1))
        {
            other["state"] = 2;
        }

        wifi["state"] = 1;
        if (!string.IsNullOrEmpty(password))
        {
            wifi["password"] = password;
        }

        return Reply.Ok(null);
    }

    private Reply SetWifiState(JsonNode body, int? from, int to)
    {
        string ssid = (string)body?["ssid"];
        var wifi = WifiList?.FirstOrDefault(x => (string)x["ssid"] == ssid && (from == null || (int)x["state"] == from));
        if (wifi == null)
        {
            return new Reply(1, "wifi not found: " + ssid, null);
        }

        wifi["state"] = to;
        if (to == 0)
        {
            wifi.AsObject().Remove("password");
        }

        return Reply.Ok(null);
    }

    private Reply CheckDetection(JsonNode body)
    {
        // Each enabled detection address (or only the one asked for) counts as reachable when it
        // is this device's own address.
        var configs = string.IsNullOrEmpty((string)body?["address"])
            ? Find("network/detection/networkConfigs")?.AsArray() ?? new JsonArray()
            : new JsonArray(new JsonObject { ["address"] = (string)body["address"], ["enable"] = true });
        var ethernet = (string)Find("network/ethernet/ethernetList/0/ipAddress");
        var enabled = configs.Where(x => (bool)x["enable"]).ToList();
        return Reply.Ok(new JsonObject
        {
            ["checked"] = enabled.Count,
            ["reachable"] = enabled.Count(x => (string)x["address"] == ethernet)
        });
    }

    private Reply ListPrograms(IDictionary<string, string> query)
    {
        int page = query.TryGetValue("page", out var p) && int.TryParse(p, out var pv) ? Math.Max(pv, 1) : 1;
        int pageSize = query.TryGetValue("pageSize", out var s) && int.TryParse(s, out var sv) ? Math.Max(sv, 1) : 20;
        query.TryGetValue("completeKeyword", out var keyword);
        var items = Programs.Where(x => string.IsNullOrEmpty(keyword) || ((string)x["name"]).Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();
        return Reply.Ok(new JsonObject
        {
            ["total"] = items.Count,
            ["programInfos"] = new JsonArray(items.Skip((page - 1) * pageSize).Take(pageSize).Select(x => x.DeepClone()).ToArray())
        });
    }

    private Reply DeletePrograms(Func<JsonNode, bool> match)
    {
        var programs = Programs;
        foreach (var item in programs.Where(match).ToList())
        {
            programs.Remove(item);
        }

        return Reply.Ok(null);
    }

    private JsonObject Files => (_root["program"]["files"] ??= new JsonObject()).AsObject();

    private Reply ReceiveFileChunk(JsonNode body)
    {
        string name = (string)body["fileName"];
        long size = (long)body["size"], offset = (long)body["offset"];
        if (offset == 0)
        {
            _fileData[name] = new MemoryStream();
        }
        else if (!_fileData.TryGetValue(name, out var received) || received.Length != offset)
        {
            return new Reply(1, $"unexpected offset {offset} for {name}", null);
        }

        var data = _fileData[name];
        data.Write(Convert.FromBase64String((string)body["data"]));
        Files[name] = new JsonObject
        {
            ["size"] = size,
            ["received"] = data.Length,
            ["md5"] = data.Length == size ? Convert.ToHexStringLower(MD5.HashData(data.ToArray())) : null,
        };
        return Reply.Ok(new JsonObject { ["received"] = data.Length });
    }

    private Reply AddPublishedProgram(JsonNode body)
    {
        var missing = body["files"].AsArray().Select(x => (string)x).Where(name => Files[name]?["md5"] == null).ToList();
        if (missing.Count > 0)
        {
            return new Reply(1, "files not received: " + string.Join(", ", missing), null);
        }

        // A published program replaces the one with its identifier and plays; the others stop.
        string identifier = (string)body["identifier"];
        DeletePrograms(p => (string)p["identifier"] == identifier);
        foreach (var program in Programs)
        {
            program["statusCode"] = 0;
        }

        Programs.Add(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString("N"),
            ["identifier"] = identifier,
            ["name"] = (string)body["name"],
            ["thumbnailUrl"] = "",
            ["statusCode"] = 1,
            ["source"] = 0,
            ["programType"] = (int)body["programType"],
            ["programBaseInfo"] = new JsonObject { ["duration"] = ProgramDuration(body["files"].AsArray()) },
        });
        return Reply.Ok(null);
    }

    /// <summary>
    /// The program's length in milliseconds, read from its playlist files as a device plays them: a
    /// page under the DURATION rule plays for its duration, any other page for its longest widget or
    /// window (a window's widgets play one after another) times its repeat count.
    /// </summary>
    private long ProgramDuration(JsonArray files) => files.Select(x => (string)x)
        .Where(name => name.StartsWith("playlist") && name.EndsWith(".json"))
        .SelectMany(name => JsonNode.Parse(_fileData[name].ToArray())["sceneItems"].AsArray())
        .Sum(scene => string.Equals((string)scene["rules"], "DURATION", StringComparison.OrdinalIgnoreCase)
            ? (long?)scene["duration"] ?? 0
            : scene["page"]["widgets"].AsArray().Select(widget => (long)widget["duration"])
                .Concat(scene["page"]["widgetContainers"].AsArray().Select(window => window["contents"]["widgets"].AsArray().Sum(widget => (long)widget["duration"])))
                .DefaultIfEmpty().Max() * (int)scene["repeatCount"]);

    private Reply SetAndAnswerTrue(string path, JsonNode value)
    {
        int split = path.LastIndexOf('/');
        var parent = Find(path[..split]).AsObject();
        parent[path[(split + 1)..]] = value?.DeepClone();
        return Reply.Ok(true);
    }

    private Reply Login(JsonNode body)
    {
        if ((string)body?["password"] != (string)Find("sys/password"))
        {
            return new Reply(2001, "wrong password", null);
        }

        _root["sys"]["token"] = Guid.NewGuid().ToString("N");
        return Reply.Ok(new JsonObject { ["token"] = (string)Find("sys/token"), ["version"] = Find("sys/version").DeepClone() });
    }

    /// <summary>body holds the received file's md5 and size; the query its name and the md5 the PC sent.</summary>
    private Reply ReceivePackage(JsonNode body, IDictionary<string, string> query)
    {
        query.TryGetValue("md5", out var md5);
        if (!string.IsNullOrEmpty(md5) && !string.Equals(md5, (string)body["md5"], StringComparison.OrdinalIgnoreCase))
        {
            return new Reply(1003, "package md5 mismatch", null);
        }

        query.TryGetValue("fileName", out var fileName);
        _root["upgrade"]["package"] = new JsonObject { ["fileName"] = fileName, ["md5"] = body["md5"].DeepClone(), ["size"] = body["size"].DeepClone() };
        return Reply.Ok(null);
    }

    private Reply StartUpgrade(string statePath, JsonNode command, bool needsPackage)
    {
        if (needsPackage && (string)Find("upgrade/package/fileName") != (string)command?["fileName"])
        {
            return new Reply(1002, "package not received: " + command?["fileName"], null);
        }

        if ((int)Find(statePath + "/state") is 1 or 2 or 3)
        {
            return new Reply(1010, "already upgrading", null);
        }

        return Reply.Ok(null);
    }

    private Reply SetTbSdk(JsonNode config, bool enable)
    {
        var tbsdk = _root["tbsdk"].AsObject();
        if (config is JsonObject values)
        {
            foreach (var (name, value) in values)
            {
                tbsdk[name] = value?.DeepClone();
            }
        }

        tbsdk["enable"] = enable;
        return Reply.Ok(tbsdk.DeepClone());
    }

    private const string DefaultState = """
    {
      "network": {
        "netstate": { "networkType": 1 },
        "ethernet": { "ethernetList": [ { "dhcpEnabled": false, "ipAddress": "$ADDRESS", "subnetMask": "255.0.0.0", "defaultGateway": "", "dns": [ "", "" ] } ] },
        "ap": {
          "account": { "aliasName": "StandIn-AP", "password": "12345678", "suffix": "0001", "channelId": 0 },
          "power": { "value": 0 },
          "status": { "enable": true },
          "wall": { "state": false },
          "channels": { "autoChannel": 0, "result": [ { "apChannel": 1 }, { "apChannel": 6 }, { "apChannel": 11 } ] }
        },
        "wifimodule": { "model": "stand-in" },
        "wifi": {
          "enabled": { "openState": 1 },
          "apstate": { "state": 1 },
          "ipconfig": { "dhcpEnabled": true },
          "list": { "wifiList": [
            { "ssid": "StandIn-Office", "security": "WPA2", "level": 80, "state": 1 },
            { "ssid": "StandIn-Guest", "security": "WPA2", "level": 60, "state": 2 },
            { "ssid": "StandIn-Lab", "security": "NONE", "level": 40, "state": 0 } ] }
        },
        "mobile": {
          "state": { "state": true },
          "info": { "moduleType": "EC20", "moduleTypeCode": 3, "imei": "860000000000001" },
          "devicekey": { "deviceKey": "" },
          "configuration": {
            "basicConfiguration": { "mobleDataEnable": true, "dataRoamingEnable": false, "singleLevel": true },
            "advancedConfiguration": { "networkType": 0 }
          },
          "apn": { "apnList": [ { "name": "standin", "isUsed": true } ] },
          "flightmode": { "flightModeEnable": false },
          "simmode": { "isEntitySim": true },
          "status": { "state": 1 }
        },
        "gps": { "longitude": 0.0, "latitude": 0.0 },
        "detection": { "networkConfigs": [ { "address": "$ADDRESS", "enable": true, "type": 1 } ] }
      },
      "play": {
        "syncplay": { "enable": false },
        "version": { "value": "V2.0" },
        "foldscreen": { "foldSpecialMode": 0 }
      },
      "program": {
        "programInfos": [
          { "id": "p1", "identifier": "standin-program-1", "name": "Program 1", "thumbnailUrl": "", "statusCode": 1, "source": 0, "programType": 0, "programBaseInfo": { "duration": 30000 } },
          { "id": "p2", "identifier": "standin-program-2", "name": "Program 2", "thumbnailUrl": "", "statusCode": 0, "source": 0, "programType": 0, "programBaseInfo": { "duration": 15000 } }
        ]
      },
      "traffic": {
        "log": null,
        "logLines": [
          { "type": 0, "ip": "$ADDRESS", "direct": 1, "obj": [ 1, 171 ] },
          { "type": 3, "obj": "sensor ready" } ],
        "partialupdate": { "isSuccess": true, "fileNames": [] }
      },
      "sys": {
        "password": "",
        "token": null,
        "aliasName": "Stand-in",
        "function": { "configInfo": { "playManager": {}, "traffic": {}, "network": {}, "screenConfig": { "realScreenResolution": true }, "ugConfig": {}, "timeControl": {}, "videoSource": {} } },
        "version": { "systemVersion": "H5V1.0.3", "systemVersionName": "4.8.0", "terminalMainVersion": "2.1.0" }
      },
      "upgrade": {
        "state": { "state": 0, "progress": 0 },
        "ota": { "state": { "state": 0, "progress": 0 }, "version": { "version": "", "url": "" } }
      },
      "tbsdk": { "enable": false },
      "screen": { "resolution": { "width": 1920, "height": 1080, "bounds": { "minWidth": 16, "maxWidth": 3840, "minHeight": 16, "maxHeight": 2160 } } }
    }
    """;
}
