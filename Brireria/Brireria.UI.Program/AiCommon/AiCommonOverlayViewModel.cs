/*
 * Holds the overlay's display state for the beautify and resize flows. Mode drives IsVisible. The
 * step bar is a list of AiOverlayStep whose states ApplyStepIndex derives from one forward-only
 * index. The elapsed clock is an anchor time plus an optional one-second timer that posts updates
 * to the UI dispatcher.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.AiCommon;

/// <summary>
/// AI 覆盖层（美化 / 改尺寸）的状态：档位、标题、步骤条、下载进度、失败面板与计时
/// </summary>
public class AiCommonOverlayViewModel : ViewModelBase
{
    /// <summary>
    /// Starting Hidden keeps IsVisible false until a flow sets a mode.
    /// </summary>
    private AiOverlayMode _mode = AiOverlayMode.Hidden;
    private string? _title;
    private string? _subtitleStream;
    private string? _cancelText;
    private string? _downloadTitle;
    private double _downloadPercent;
    /// <summary>
    /// Same mm:ss form that UpdateElapsedText produces.
    /// </summary>
    private string _elapsedText = "00:00";
    private ICommand? _cancelCommand;
    private ICommand? _retryPrimaryCommand;
    private ICommand? _retrySecondaryCommand;
    /// <summary>
    /// Raised only by ApplyStepIndex; only ResetStepsPending lowers it again, to 0.
    /// </summary>
    private int _currentStepIndex;
    /// <summary>
    /// Null makes the clock read 00:00.
    /// </summary>
    private DateTime? _elapsedAnchorUtc;
    private Timer? _elapsedTimer;

    public AiOverlayMode Mode
    {
        get => _mode;
        set
        {
            // IsVisible is re-announced only when Mode actually changed.
            if (SetProperty(ref _mode, value))
            {
                RaisePropertyChanged(nameof(IsVisible));
            }
        }
    }

    public bool IsVisible => Mode != AiOverlayMode.Hidden;

    public string? Title { get => _title; set => SetProperty(ref _title, value); }

    /// <summary>步骤下的副标题（云端逐条推送的文案）</summary>
    public string? SubtitleStream { get => _subtitleStream; set => SetProperty(ref _subtitleStream, value); }

    public string? CancelText { get => _cancelText; set => SetProperty(ref _cancelText, value); }

    public string? DownloadTitle { get => _downloadTitle; set => SetProperty(ref _downloadTitle, value); }

    public double DownloadPercent { get => _downloadPercent; set => SetProperty(ref _downloadPercent, value); }

    /// <summary>已用时 mm:ss</summary>
    public string ElapsedText { get => _elapsedText; set => SetProperty(ref _elapsedText, value); }

    public ObservableCollection<AiOverlayStep> Steps { get; } = new();

    public AiOverlayFailedPanel Failed { get; } = new();

    public ICommand? CancelCommand { get => _cancelCommand; set => SetProperty(ref _cancelCommand, value); }

    public ICommand? RetryPrimaryCommand { get => _retryPrimaryCommand; set => SetProperty(ref _retryPrimaryCommand, value); }

    public ICommand? RetrySecondaryCommand { get => _retrySecondaryCommand; set => SetProperty(ref _retrySecondaryCommand, value); }

    /// <summary>步骤文案只在首次（或步数变化时）铺一次</summary>
    public void EnsureBeautifyStepsSeeded(params string[] labels)
    {
        // Labels are compared in order; an identical list keeps the existing steps and their
        // states.
        if (Steps.Select(s => s.Label).SequenceEqual(labels))
        {
            return;
        }
        Steps.Clear();
        foreach (var label in labels)
        {
            Steps.Add(new AiOverlayStep { Label = label });
        }
        // Reapplies the stored index to the new steps. With index 3 and two new labels, the clamp
        // gives 1 but Max keeps 3, so both steps show Done.
        ApplyStepIndex(_currentStepIndex);
    }

    /// <summary>所有步骤回到未开始</summary>
    public void ResetStepsPending()
    {
        // Sets states directly, so even step 0 stays Pending until the next ApplyStepIndex.
        _currentStepIndex = 0;
        foreach (var step in Steps)
        {
            step.State = AiOverlayStepState.Pending;
        }
    }

    /// <summary>进入第 0 步（提交中）</summary>
    public void EnterSubmittingStep(string title, string subtitle)
    {
        Title = title;
        SubtitleStream = subtitle;
        // After ResetStepsPending this makes step 0 Active; if the index is already higher, it
        // stays there.
        ApplyStepIndex(0);
    }

    /// <summary>
    /// 执行器的步骤号落到步骤条：之前的步骤完成，该步进行中。步骤只进不退；返回界面上的当前步骤
    /// </summary>
    public int ApplyStepIndex(int stepIndex)
    {
        // With 4 steps, current 1 and input 7: the clamp gives 3, so the index becomes 3; a later
        // input of 2 leaves it at 3. With no steps, everything clamps to 0.
        _currentStepIndex = Math.Max(_currentStepIndex, Math.Clamp(stepIndex, 0, Math.Max(0, Steps.Count - 1)));
        for (int i = 0; i < Steps.Count; i++)
        {
            Steps[i].State = i < _currentStepIndex ? AiOverlayStepState.Done
                : i == _currentStepIndex ? AiOverlayStepState.Active : AiOverlayStepState.Pending;
        }
        // May be higher than the requested index.
        return _currentStepIndex;
    }

    /// <summary>计时从 anchorUtc 算起；ticking 时每秒刷新 ElapsedText</summary>
    public void SetElapsedAnchorUtc(DateTime anchorUtc, bool ticking)
    {
        _elapsedAnchorUtc = anchorUtc;
        // Updates the text at once, so it is correct before the first tick.
        UpdateElapsedText();
        // Drops any earlier timer so only one keeps updating.
        _elapsedTimer?.Dispose();
        // The first tick comes after one second, then one every second; the callback posts
        // UpdateElapsedText through UiDispatcherProvider rather than setting the text itself.
        _elapsedTimer = ticking ? new Timer(_ => UiDispatcherProvider.Post(UpdateElapsedText), null, 1000, 1000) : null;
    }

    /// <summary>
    /// 切换语言后，按当前归属的流程重新取覆盖层的文案
    /// </summary>
    public void RefreshLocalTextsForLanguage(AiOverlayOwner owner)
    {
        // The cancel text is always reloaded; the title only while the beautify flow is running.
        CancelText = Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("AiCommon_Overlay_Cancel");
        if (owner == AiOverlayOwner.Beautify && Mode == AiOverlayMode.Running)
        {
            Title = Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Title");
        }
    }

    public void ResetElapsedClock()
    {
        // Stops the ticking and clears the anchor before showing 00:00.
        _elapsedTimer?.Dispose();
        _elapsedTimer = null;
        _elapsedAnchorUtc = null;
        ElapsedText = "00:00";
    }

    private void UpdateElapsedText()
    {
        // An anchor later than now would give negative time; it is clamped to zero.
        var elapsed = _elapsedAnchorUtc is { } anchor ? DateTime.UtcNow - anchor : TimeSpan.Zero;
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }
        // Minutes are not wrapped into hours: 125 s gives "02:05", 75 min 5 s gives "75:05".
        ElapsedText = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
    }
}

public enum AiOverlayStepState
{
    Pending,
    Active,
    Done,
}

/// <summary>步骤条上的一步</summary>
public class AiOverlayStep : ViewModelBase
{
    private string? _label;
    private AiOverlayStepState _state;

    public string? Label { get => _label; set => SetProperty(ref _label, value); }

    /// <summary>
    /// Set by ApplyStepIndex and ResetStepsPending; the change notification lets the step bar
    /// restyle.
    /// </summary>
    public AiOverlayStepState State { get => _state; set => SetProperty(ref _state, value); }
}

/// <summary>失败面板：文案与两个按钮</summary>
public class AiOverlayFailedPanel : ViewModelBase
{
    private string? _message;
    private string? _primaryText;
    private string? _secondaryText;

    /// <summary>
    /// The failed panel's text; its buttons run RetryPrimaryCommand and RetrySecondaryCommand on
    /// the owning view model.
    /// </summary>
    public string? Message { get => _message; set => SetProperty(ref _message, value); }

    public string? PrimaryText { get => _primaryText; set => SetProperty(ref _primaryText, value); }

    public string? SecondaryText { get => _secondaryText; set => SetProperty(ref _secondaryText, value); }
}
