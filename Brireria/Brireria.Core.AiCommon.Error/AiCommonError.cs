/*
 * Holds an AI cloud error as an immutable code and an optional message key, both fixed by the
 * constructor and exposed read-only.
 */
namespace Brireria.Core.AiCommon.Error;

/// <summary>
/// AI 云服务的错误：正数为云端业务码（401 未登录），负数为本端产生。
/// </summary>
public sealed class AiCommonError
{
    /// <summary>未归类的失败（网络不通、应答无法解析等）</summary>
    public const int UnknownCode = -999;

    public AiCommonError(int code, string? messageKey = null)
    {
        Code = code;
        MessageKey = messageKey;
    }

    public int Code { get; }

    /// <summary>说明：云端的 message，或本端的资源键</summary>
    public string? MessageKey { get; }
}
