// Stand-in for the cloud sign-in (a server), not the real account service: it signs any local user
// name in, with no password, and hands out a token made from the name; the AI service stand-in
// accepts only tokens handed out here.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AiServiceStandIn;

public sealed class StandInCloudSignIn
{
    private readonly ConcurrentDictionary<string, string> _users = new();

    /// <summary>Body {userName}; answers {token, userName}, or code 400 for a blank name.</summary>
    public (int Code, string Message, JsonNode Data) SignIn(JsonNode body)
    {
        string userName = (string)body?["userName"];
        if (string.IsNullOrWhiteSpace(userName))
        {
            return (400, "userName is required", null);
        }
        string token = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userName + ":" + Guid.NewGuid())));
        _users[token] = userName;
        return (0, "ok", new JsonObject { ["token"] = token, ["userName"] = userName });
    }

    /// <summary>True for an "Authorization: Bearer token" header with a token handed out here.</summary>
    public bool IsSignedIn(string authorization)
    {
        const string prefix = "Bearer ";
        return authorization != null && authorization.StartsWith(prefix, StringComparison.Ordinal)
            && _users.ContainsKey(authorization[prefix.Length..]);
    }
}
