// Stand-in for an LED controller (a device): the requests of the device list. The discovery answer
// is built from the settings and the state (alias, screen size, ports, address); the alias, the
// password and the screen resolution are changed in the state; logout drops the login token. The
// supported functions (sys/function) are read from the state.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DeviceStandIn;

public sealed partial class DeviceState
{
    /// <summary>An alias made only of punctuation or symbols is refused with this code.</summary>
    public const int PureSymbolsCode = 72;

    private Reply Discover(StandInSettings settings)
    {
        var resolution = Find("screen/resolution");
        return Reply.Ok(new JsonObject
        {
            ["productName"] = "T6",
            ["platform"] = "stand-in",
            ["sn"] = settings.Sn,
            ["aliasName"] = (string)Find("sys/aliasName"),
            ["width"] = (int)resolution["width"],
            ["height"] = (int)resolution["height"],
            ["modelId"] = 1,
            ["terminalEntrancePortHttps"] = settings.HttpsPort,
            ["terminalEntrancePortWebSocket"] = settings.WebSocketPort,
            ["ipBeans"] = new JsonArray(new JsonObject { ["type"] = 0, ["ip"] = settings.Address, ["priority"] = 0 }),
        });
    }

    private Reply SetAlias(JsonNode body)
    {
        string alias = ((string)body?["aliasName"])?.Trim();
        if (string.IsNullOrEmpty(alias) || Regex.IsMatch(alias, @"^[\p{P}\p{S}]+$"))
        {
            return new Reply(PureSymbolsCode, "invalid alias", null);
        }

        return SetAndAnswerTrue("sys/aliasName", alias);
    }

    private Reply ModifyPassword(JsonNode body)
    {
        if (Find("sys/token") == null || (string)body?["oldPassword"] != (string)Find("sys/password"))
        {
            return new Reply(2001, "wrong password or not logged in", null);
        }

        return SetAndAnswerTrue("sys/password", (string)body["newPassword"] ?? string.Empty);
    }

    private Reply SetResolution(JsonNode body)
    {
        var resolution = Find("screen/resolution");
        var bounds = resolution["bounds"];
        int width = (int?)body?["width"] ?? 0, height = (int?)body?["height"] ?? 0;
        if (width < (int)bounds["minWidth"] || width > (int)bounds["maxWidth"] || height < (int)bounds["minHeight"] || height > (int)bounds["maxHeight"])
        {
            return new Reply(4, "resolution out of bounds", null);
        }

        resolution["width"] = width;
        resolution["height"] = height;
        return Reply.Ok(null);
    }
}
