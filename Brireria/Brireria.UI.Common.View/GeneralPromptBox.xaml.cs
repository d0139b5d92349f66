/*
 * Input dialog whose result starts as Cancel and becomes OK only after a passing check. Closed
 * reports the result through the view model's callback, so every way of closing reports once.
 */
using System.Windows;

namespace Brireria.UI.Common.View;

/// <summary>
/// 通用输入框：DataContext 为 GeneralPromptBoxViewModel。确定（校验通过时）交回 OK，取消或关窗交回 Cancel。
/// </summary>
public partial class GeneralPromptBox : Window
{
    private GeneralPromptBoxResultType _result = GeneralPromptBoxResultType.Cancel;

    public GeneralPromptBox()
    {
        InitializeComponent();
        var viewModel = new GeneralPromptBoxViewModel();
        DataContext = viewModel;
        // Focus and select-all wait for Loaded so the input box is ready and any preset text can
        // be typed over.
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
        Closed += (_, _) => viewModel.CallBack?.Invoke(_result);
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        if (!((GeneralPromptBoxViewModel)DataContext).Verify())
        {
            return;
        }
        _result = GeneralPromptBoxResultType.OK;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => Close();
}
