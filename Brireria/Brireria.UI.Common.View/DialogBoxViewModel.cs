/*
 * Bindable state for the shared dialog, with every property raising change notification through
 * SetProperty. SetDialogType derives the title and cancel-button visibility from a single dialog
 * type. Callers fill in the text and callbacks before showing, and the window runs one callback
 * when it closes.
 */
using System.Windows;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Enum;

namespace Brireria.UI.Common.View;

/// <summary>
/// 通用对话框（DialogWindow）的视图模型：标题、正文、提示、按钮文字、"同时处理"勾选框和确定/取消回调
/// </summary>
public class DialogBoxViewModel : ViewModelBase
{
    private string? _title;
    private string? _content;
    private string? _contentTip;
    private Visibility _tipsVisibility = Visibility.Collapsed;
    /// <summary>
    /// The confirm label is looked up once, when the view model is built, so callers change it only
    /// by setting RightButtomText.
    /// </summary>
    private string? _rightButtomText = "Common_Dialog_Confirm".GetResource();
    private Visibility _cancelVisibility = Visibility.Visible;
    private bool _isShowMuti;
    private bool _isCheckMuti;

    public string? Title { get => _title; set => SetProperty(ref _title, value); }

    public string? Content { get => _content; set => SetProperty(ref _content, value); }

    public string? ContentTip { get => _contentTip; set => SetProperty(ref _contentTip, value); }

    public Visibility TipsVisibility { get => _tipsVisibility; set => SetProperty(ref _tipsVisibility, value); }

    /// <summary>
    /// 确定按钮的文字
    /// </summary>
    public string? RightButtomText { get => _rightButtomText; set => SetProperty(ref _rightButtomText, value); }

    public Visibility CancelVisibility { get => _cancelVisibility; set => SetProperty(ref _cancelVisibility, value); }

    /// <summary>
    /// 是否显示"同时处理"勾选框
    /// </summary>
    public bool IsShowMuti { get => _isShowMuti; set => SetProperty(ref _isShowMuti, value); }

    /// <summary>
    /// "同时处理"勾选框是否勾上，确定时由 ConfirmCallback 读取
    /// </summary>
    public bool IsCheckMuti { get => _isCheckMuti; set => SetProperty(ref _isCheckMuti, value); }

    public Action? ConfirmCallback { get; set; }

    public Action? CancelCallback { get; set; }

    /// <summary>
    /// 按类型设标题和是否带取消按钮；content 不为空时一并设为正文
    /// </summary>
    public void SetDialogType(DialogType dialogType, string? content = null)
    {
        // Null or empty content leaves the existing text in place, so the method can be called
        // just to change the type.
        if (!string.IsNullOrEmpty(content))
        {
            Content = content;
        }
        // 几种写法共用一个值，按值取标题，不用 ToString
        Title = (dialogType switch
        {
            DialogType.Warning => "Common_Dialog_Title_Warning",
            DialogType.Question => "Common_Dialog_Title_Question",
            DialogType.DeleteConfirm => "Common_Dialog_Title_Delete",
            DialogType.rename => "Common_Dialog_Title_Rename",
            DialogType.Confirm => "Common_Dialog_Title_Confirm",
            _ => "Common_Dialog_Title_Tips",
        }).GetResource();
        // Only Tips and WithImage, with the Ok alias, hide Cancel. WithImageCancel and WithImage
        // get the Tips title through the default branch.
        CancelVisibility = dialogType is DialogType.Tips or DialogType.WithImage ? Visibility.Collapsed : Visibility.Visible;
    }
}
