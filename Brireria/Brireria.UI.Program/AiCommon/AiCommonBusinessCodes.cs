namespace Brireria.UI.Program.AiCommon;

/// <summary>AI 任务的本地错误码（云端码为正数）</summary>
public static class AiCommonBusinessCodes
{
    /// <summary>结果下载/落盘失败（-997）或结果资源已过期（-996）</summary>
    public static bool IsLocalDownloadFailCode(int code) => code is -997 or -996;
}
