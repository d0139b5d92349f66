/*
 * Backs the dialog that chooses which environment data items are shown, with temperature units
 * taken from a fixed list. Both buttons go through Close, which first reports the outcome through
 * SetListAction and then closes the window through CloseAction.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Program.ViewModel.RightProperty.Common;

/// <summary>
/// 显示项编辑（EnvironMentEdit）：勾选显示项，温度项可选单位；确定回调 (1, 列表)，取消回调 (0, null)
/// </summary>
public class EnviromentDataViewModel : ViewModelBase
{
    /// <summary>
    /// 温度项可选的单位文字：℃、℉ 显示单位，°C、°F 不显示
    /// </summary>
    public static readonly List<string> TemperatureUnits = new List<string> { "℃", "℉", "°C", "°F" };

    public EnviromentDataViewModel(ObservableCollection<EnvironmentDataItem>? items, MediaTypeEnum mediaType, bool isShowUnit, bool isJt)
    {
        // When no items are passed in, the default weather list for JT or non-JT is used.
        Items = items ?? new ObservableCollection<EnvironmentDataItem>(WeatherRTdataItems.SetWeatherDefault(isJt));
        MediaType = mediaType;
        IsShowUnit = isShowUnit;
        OkCommand = new DelegateCommand<object>(_ => Close(1));
        CancelCommand = new DelegateCommand<object>(_ => Close(0));
    }

    public ObservableCollection<EnvironmentDataItem> Items { get; }

    public MediaTypeEnum MediaType { get; }

    /// <summary>
    /// 温度项显示单位选择
    /// </summary>
    public bool IsShowUnit { get; }

    /// <summary>
    /// Returns the shared static list itself, so a change to it would show up in every dialog.
    /// </summary>
    public List<string> UnitList => TemperatureUnits;

    /// <summary>
    /// 0 取消，1 确定（带编辑后的列表）
    /// </summary>
    public Action<int, ObservableCollection<EnvironmentDataItem>?>? SetListAction { get; set; }

    /// <summary>
    /// 关闭窗口（由窗口设置）
    /// </summary>
    public Action? CloseAction { get; set; }

    public ICommand OkCommand { get; }

    public ICommand CancelCommand { get; }

    private void Close(int flag)
    {
        // When the caller passed a collection, Items is that same collection; cancelling only
        // withholds it and restores nothing on its items.
        SetListAction?.Invoke(flag, flag == 1 ? Items : null);
        CloseAction?.Invoke();
    }
}
