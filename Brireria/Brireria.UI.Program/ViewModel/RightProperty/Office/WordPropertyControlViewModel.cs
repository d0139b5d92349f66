namespace Brireria.UI.Program.ViewModel.RightProperty.Office;

/// <summary>
/// Word 文档组件的属性面板
/// </summary>
public class WordPropertyControlViewModel : OfficePropertyControlViewModel
{
}
