using System.Windows.Controls;

namespace Brireria.UI.Program.View.AiResize
{
    /// <summary>
    /// AI 适配胶囊（DataContext 为编辑器的 AiResize）
    /// </summary>
    public partial class AiResizeCapsule : UserControl
    {
        public AiResizeCapsule()
        {
            InitializeComponent();
        }
    }
}
