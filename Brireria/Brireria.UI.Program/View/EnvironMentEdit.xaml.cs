/*
 * Display-item editor window. Its view model receives the items, the media type and the unit and
 * Jt flags, and closes the window through CloseAction.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;
using Brireria.UI.Program.ViewModel.RightProperty.Common;

namespace Brireria.UI.Program.View;

/// <summary>
/// 显示项编辑窗口（EnviromentDataViewModel）：items 为空时用默认显示项
/// </summary>
public partial class EnvironMentEdit : Window
{
    public EnvironMentEdit(ObservableCollection<EnvironmentDataItem>? items, MediaTypeEnum mediaType, bool isShowUnit, bool isJt)
    {
        InitializeComponent();
        DataContext = new EnviromentDataViewModel(items, mediaType, isShowUnit, isJt) { CloseAction = Close };
    }
}
