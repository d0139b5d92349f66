using Brireria.Core.AiCommon.Error;

namespace Brireria.Core.AiCommon.Model;

/// <summary>
/// 提交或等待云任务的结果：成功时 Record 为历史记录；失败时 Error 或 Record.ErrorCode 说明原因。
/// </summary>
public sealed class AiCommonHistoryResult
{
    public bool IsSuccess { get; init; }

    public AiCommonHistoryRecord? Record { get; init; }

    public AiCommonError? Error { get; init; }
}
