/*
 * Shows AI-task failure messages and modal question dialogs. Confirm builds a DialogWindow, sets
 * the question text from a resource key, wires the confirm and cancel callbacks into its view
 * model, then blocks in ShowDialog until it closes.
 */
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;

namespace Brireria.UI.Program.AiCommon;

/// <summary>AI 任务的提示与确认框：错误码文案，回到原稿、退出未完成任务与删不支持控件的确认</summary>
public class AiCommonErrorPresenter
{
    /// <summary>按业务码提示（AiCommon_Error_{code}，没有该码的文案时为通用失败文案）</summary>
    public void PresentBusinessCode(int code)
    {
        // Code 1001 looks up AiCommon_Error_1001; a missing entry shows the AiCommon_Error_Unknown
        // text.
        var message = ResourceDictionaryManager.GetResourceObj<string>($"AiCommon_Error_{code}") ?? "AiCommon_Error_Unknown".GetResource();
        ResultBox.Instance.ShowResult(message, ResultType.Failed);
    }

    /// <summary>
    /// Revert has no cancel callback; cancelling just closes the dialog.
    /// </summary>
    public void ConfirmRevert(Action onConfirm) => Confirm("AiBeautify_Confirm_Revert", onConfirm, null);

    /// <summary>
    /// The task returned by onConfirm is discarded; the dialog does not wait for it.
    /// </summary>
    public void ConfirmExitUnfinishedAsync(Func<Task> onConfirm, Action onCancel) =>
        Confirm("AiBeautify_Confirm_ExitUnfinished", () => _ = onConfirm(), onCancel);

    public void ConfirmDeleteUnsupported(Action onConfirm, Action onCancel) =>
        Confirm("AiBeautify_Confirm_DeleteUnsupported", onConfirm, onCancel);

    private static void Confirm(string contentKey, Action onConfirm, Action? onCancel)
    {
        var dialog = new DialogWindow(true);
        var vm = (DialogBoxViewModel)dialog.DataContext;
        vm.SetDialogType(DialogType.Question, contentKey.GetResource());
        vm.ConfirmCallback = onConfirm;
        vm.CancelCallback = onCancel;
        dialog.ShowDialog();
    }
}
