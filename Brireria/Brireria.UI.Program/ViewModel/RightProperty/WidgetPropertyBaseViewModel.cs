/*
 * Base class for the right-hand widget property panels: the editor sets the selected widget, its
 * container, the JT flag and callbacks, and subclasses override the virtual hooks. Setting
 * SelectWidget always raises a change and calls OnSetWidgetData, even for the same widget, so a
 * reused panel reloads each time. SaveWidgetData runs the registered save callback, then the
 * real-time check. SaveWidgetDataWithDurationRecalculate does both, then reports the duration
 * change.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.ViewModel.RightProperty;

/// <summary>
/// 右侧组件属性面板的基类：编辑器交给它选中的组件与所在窗口、设备、保存与删除的回调。
/// 每次选中都重新设置 SelectWidget（面板可能复用），设置时调用 OnSetWidgetData。
/// </summary>
public class WidgetPropertyBaseViewModel : ViewModelBase
{
    private WidgetData? _selectWidget;
    private WidgetContainerData? _selectWidgetContainer;
    private string _widgetOrderName = string.Empty;
    private bool _isJt;
    private Action? _saveCallBack;

    /// <summary>
    /// 选中的组件
    /// </summary>
    public WidgetData? SelectWidget
    {
        get => _selectWidget;
        // Unlike SetProperty there is no equality check here, so assigning the same widget again
        // still reloads through OnSetWidgetData.
        set
        {
            _selectWidget = value;
            RaisePropertyChanged(nameof(SelectWidget));
            OnSetWidgetData(value);
        }
    }

    /// <summary>
    /// 组件所在的窗口
    /// </summary>
    public WidgetContainerData? SelectWidgetContainer
    {
        get => _selectWidgetContainer;
        set => SetProperty(ref _selectWidgetContainer, value);
    }

    /// <summary>
    /// 面板标题：组件类型名加序号
    /// </summary>
    public string WidgetOrderName
    {
        get => _widgetOrderName;
        set => SetProperty(ref _widgetOrderName, value);
    }

    /// <summary>
    /// 是否 JT 节目
    /// </summary>
    public bool IsJt
    {
        get => _isJt;
        set => SetProperty(ref _isJt, value);
    }

    /// <summary>
    /// 删除组件（编辑器删掉它并检查节目）
    /// </summary>
    public Action<WidgetData>? OnDeleteWidgetAction { get; set; }

    /// <summary>
    /// 组件时长变化，参数为是否重算页时长
    /// </summary>
    public Action<bool>? OnWidgetDurationChangedCallback { get; set; }

    /// <summary>
    /// 登记保存节目的回调
    /// </summary>
    public void ResisterSaveCallBack(Action saveCallBack)
    {
        // Only one save callback is kept; a later registration replaces the earlier one.
        _saveCallBack = saveCallBack;
    }

    /// <summary>
    /// 保存后的节目实时检查（RightPropertyControlManager 设置）
    /// </summary>
    public Action? ProgramRealTimeCheckAction { get; set; }

    /// <summary>
    /// 保存节目，然后检查节目
    /// </summary>
    public void SaveWidgetData()
    {
        // Saving runs before the check, so the check sees the saved program; either callback is
        // skipped when unset.
        _saveCallBack?.Invoke();
        ProgramRealTimeCheckAction?.Invoke();
    }

    /// <summary>
    /// 保存节目，并通知编辑器按组件新时长重算页时长
    /// </summary>
    public void SaveWidgetDataWithDurationRecalculate(bool recalculate)
    {
        SaveWidgetData();
        OnWidgetDurationChangedCallback?.Invoke(recalculate);
    }

    /// <summary>
    /// 删除选中的组件
    /// </summary>
    public void DeleteSelectedWidget()
    {
        // With no selected widget nothing is deleted and the delete callback is not called.
        if (SelectWidget != null)
        {
            OnDeleteWidgetAction?.Invoke(SelectWidget);
        }
    }

    /// <summary>
    /// 组件在所在窗口中的序号（从 1 开始），不在窗口中为 1
    /// </summary>
    public int GetWidgetIndex()
    {
        var widgets = SelectWidgetContainer?.Contents?.Widgets;
        // Example: a widget third in the container's list has IndexOf 2 and returns 3; a missing
        // container, list or widget gives -1, which returns 1.
        int index = widgets == null || SelectWidget == null ? -1 : widgets.IndexOf(SelectWidget);
        return index < 0 ? 1 : index + 1;
    }

    /// <summary>
    /// 选中组件后加载它的属性
    /// </summary>
    protected virtual void OnSetWidgetData(WidgetData? widgetData)
    {
    }

    /// <summary>
    /// 当前设备（判断设备能力）
    /// </summary>
    public virtual void OnSetDeviceModel(DeviceModel? deviceModel)
    {
    }

    /// <summary>
    /// 画布上双击了组件
    /// </summary>
    public virtual void OnWidgetDoubleClick()
    {
    }
}
