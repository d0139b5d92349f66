/*
 * Reverts in two steps: an optional discard of the HTML editor session, then the revert callback.
 * It returns true only when both report success.
 */
namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// 回原稿：先丢弃 HTML 编辑器里未保存的会话，再删美化结果；两步都成才算回原稿成功。
/// </summary>
internal static class AiBeautifyRevertWorkflow
{
    public static async Task<bool> ExecuteAsync(
        Func<CancellationToken, Task<bool>>? discardHtmlEditorAsync,
        Func<bool?> revert,
        CancellationToken cancellationToken)
    {
        // A null discard function skips that step; ConfigureAwait(true) resumes on the caller's
        // context.
        if (discardHtmlEditorAsync != null && !await discardHtmlEditorAsync(cancellationToken).ConfigureAwait(true))
        {
            return false;
        }

        // Cancellation after the discard throws instead of returning false.
        cancellationToken.ThrowIfCancellationRequested();
        return revert() == true;
    }
}
