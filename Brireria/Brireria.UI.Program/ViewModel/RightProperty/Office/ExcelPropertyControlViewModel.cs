namespace Brireria.UI.Program.ViewModel.RightProperty.Office;

/// <summary>
/// Excel 文档组件的属性面板
/// </summary>
public class ExcelPropertyControlViewModel : OfficePropertyControlViewModel
{
}
