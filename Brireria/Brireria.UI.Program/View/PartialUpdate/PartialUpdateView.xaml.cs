/*
 * Partial update dialog. Confirm sets a true DialogResult only when the view model counts at least
 * one checked item; otherwise the window stays open.
 */
using System.Windows;
using Brireria.UI.Program.ViewModel.PartialUpdate;

namespace Brireria.UI.Program.View.PartialUpdate
{
    /// <summary>
    /// 局部更新对话框，确定时至少勾选一项
    /// </summary>
    public partial class PartialUpdateView : Window
    {
        public PartialUpdateView()
        {
            InitializeComponent();
            DataContext = new PartialUpdateViewModel();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (((PartialUpdateViewModel)DataContext).GetCheckedCount() > 0)
            {
                DialogResult = true;
            }
        }
    }
}
