namespace Brireria.UI.Program.ViewModel.RightProperty.Office;

/// <summary>
/// PDF 文档组件的属性面板
/// </summary>
public class PdfPropertyControlViewModel : OfficePropertyControlViewModel
{
}
