/*
 * Opens the AI agent window at most once. A second call while a window exists only activates it,
 * and _isOpeningAiAgentWindow blocks re-entry while the window is being built. The window receives
 * the canvas callback, the selected container and widget, and the program size, and
 * OnAiAgentWindowClosed is attached before Show.
 */
using System.Windows;
using Brireria.UI.Cloud.AIAgent;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel
    {
        /// <summary>
        /// AI 入口的"生成"：打开 AI 智能体窗口（已打开时激活它）。生成的媒体经 OnAiAddToCanvasCallback 放到画布，
        /// 选中的窗口与组件交给窗口，有选中组件时替换其素材。
        /// </summary>
        public void OnAiEditAction()
        {
            if (_isOpeningAiAgentWindow || PlayListModel == null)
            {
                return;
            }

            if (aiAgentWindow != null)
            {
                aiAgentWindow.Activate();
                return;
            }

            _isOpeningAiAgentWindow = true;
            try
            {
                // The casts truncate the program size, so a width of 1920.7 is passed as 1920.
                aiAgentWindow = new AiAgentWindow(OnAiAddToCanvasCallback, ContainerSelected, SelectedWidgetItem,
                    (int)PlayListModel.Width, (int)PlayListModel.Height)
                {
                    Owner = Application.Current.MainWindow
                };
                aiAgentWindow.Closed += OnAiAgentWindowClosed;
                aiAgentWindow.Show();
            }
            finally
            {
                _isOpeningAiAgentWindow = false;
            }
        }
    }
}
