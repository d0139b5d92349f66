/*
 * Holds the prompt's text and its check. Every text change reruns Verify, which writes
 * ReminderText, and CanConfirm is true exactly when ReminderText is empty. The ReminderText setter
 * also raises CanConfirm's change so bindings update together. The window calls Verify again on
 * confirm and reports through CallBack.
 */
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;

namespace Brireria.UI.Common.View;

/// <summary>
/// 通用输入框（GeneralPromptBox）的视图模型：标题、副标题、输入文字及其校验，作答后经 CallBack 交回结果
/// </summary>
public class GeneralPromptBoxViewModel : ViewModelBase
{
    private string? _title;
    private string? _secondTitle;
    private bool _secondHeadVisibility;
    private string? _textBoxText;
    private string? _reminderText;

    public string? Title { get => _title; set => SetProperty(ref _title, value); }

    public string? SecondTitle { get => _secondTitle; set => SetProperty(ref _secondTitle, value); }

    /// <summary>
    /// 是否显示副标题
    /// </summary>
    public bool SecondHeadVisibility { get => _secondHeadVisibility; set => SetProperty(ref _secondHeadVisibility, value); }

    public string? TextBoxText
    {
        get => _textBoxText;
        set
        {
            // Verifies only on an actual change, so assigning the same text again does not rerun
            // the custom check.
            if (SetProperty(ref _textBoxText, value))
            {
                Verify();
            }
        }
    }

    /// <summary>
    /// 校验未通过时的提示，通过时为空
    /// </summary>
    public string? ReminderText
    {
        get => _reminderText;
        private set
        {
            if (SetProperty(ref _reminderText, value))
            {
                RaisePropertyChanged(nameof(CanConfirm));
            }
        }
    }

    public bool CanConfirm => string.IsNullOrEmpty(ReminderText);

    /// <summary>
    /// 输入的自定义校验
    /// </summary>
    public Func<string, CustomVerificationResult>? TextBoxCustomVerification { get; set; }

    public Action<GeneralPromptBoxResultType>? CallBack { get; set; }

    /// <summary>
    /// 校验当前输入：不能为空，再交给自定义校验，返回是否通过
    /// </summary>
    public bool Verify()
    {
        // Trims first, so "   " counts as empty and the custom check receives trimmed text; for
        // example, " ab " is checked as "ab".
        var text = TextBoxText?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            ReminderText = "Common_Prompt_Empty".GetResource();
            return false;
        }
        var result = TextBoxCustomVerification?.Invoke(text);
        // With no custom check, or a passing one, the reminder is cleared to null.
        ReminderText = result is { IsVerificationPassed: false } ? result.ReminderInformation ?? string.Empty : null;
        return CanConfirm;
    }
}
