/*
 * Base view model that follows the device tree through the message center. Selection messages are
 * handled on the UI thread, posted or invoked according to the constructor flag. A device list
 * switches to multi-select and goes to the multi-select hook. Any other payload takes the first
 * entry of a tree-item list, or null, as a forced single selection. A state change for the held
 * device replays it as a selection unless multi-select is active. Subscriptions are made at
 * construction and load and removed at unload.
 */
using Base.MessageCenter;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Model.Device;
using Config;

namespace Brireria.UI.Common.ViewModel;

/// <summary>
/// 跟随设备树选中项的视图模型基类。订阅设备树发布的 SelectDeviceTreeItem 消息，
/// 单选（List&lt;TreeItemModel&gt;，或 null）交给 OnTreeItemSelectChanged，多选（List&lt;TreeDeviceItemModel&gt;）交给 OnTreeDeviceItemListSelectChanged。
/// </summary>
public abstract class UiDeviceSelectedViewModel : LifecycleViewModelBase
{
    public const string SelectDeviceTreeItemKey = "SelectDeviceTreeItem";

    /// <summary>
    /// 设备树在选中设备的状态变化（如登录）时发布，数据为树中的该设备
    /// </summary>
    public const string DeviceStateChangedKey = "DeviceStateChanged";

    private readonly bool _isAsync;
    private TreeDeviceItemModel? _selectedTreeItemModel;
    private bool _isMultiSelected;
    private EventHandler<AppThemeType>? _themeChangedHandler;

    /// <param name="isAsync">为 true 时选中消息投递到 UI 线程后不等待，为 false 时在 UI 线程上同步处理</param>
    protected UiDeviceSelectedViewModel(bool isAsync)
    {
        _isAsync = isAsync;
        // This virtual call runs from the base constructor, so a derived override executes before
        // the derived constructor body has set its fields.
        SubscribeEvent();
    }

    /// <summary>
    /// 当前选中的设备；选中分组或空白时为 null
    /// </summary>
    public TreeDeviceItemModel? SelectedTreeItemModel
    {
        get => _selectedTreeItemModel;
        set => SetProperty(ref _selectedTreeItemModel, value);
    }

    /// <summary>
    /// 订阅设备树选中消息（重复调用只保留一份订阅）
    /// </summary>
    protected virtual void SubscribeEvent()
    {
        MessageCenter.Instance.Unsubscribe(SelectDeviceTreeItemKey, OnSelectDeviceTreeItemMessage);
        MessageCenter.Instance.Subscribe(SelectDeviceTreeItemKey, OnSelectDeviceTreeItemMessage);
        MessageCenter.Instance.Unsubscribe(DeviceStateChangedKey, OnDeviceStateChangedMessage);
        MessageCenter.Instance.Subscribe(DeviceStateChangedKey, OnDeviceStateChangedMessage);
    }

    public override void OnLoaded()
    {
        base.OnLoaded();
        // Resubscribes after an earlier unload; on the first load after construction it is
        // harmless, because SubscribeEvent removes before adding.
        SubscribeEvent();
        // Re-adds the theme handler that OnUnLoad removed, removing it first so a load without a
        // prior unload does not attach it twice.
        if (_themeChangedHandler != null)
        {
            CommonAppConfig.AppThemeTypeChanged -= _themeChangedHandler;
            CommonAppConfig.AppThemeTypeChanged += _themeChangedHandler;
        }
    }

    /// <summary>
    /// Detaches everything but keeps the theme handler reference, so the next OnLoaded can attach
    /// it again.
    /// </summary>
    public override void OnUnLoad()
    {
        MessageCenter.Instance.Unsubscribe(SelectDeviceTreeItemKey, OnSelectDeviceTreeItemMessage);
        if (_themeChangedHandler != null)
        {
            CommonAppConfig.AppThemeTypeChanged -= _themeChangedHandler;
        }
        MessageCenter.Instance.Unsubscribe(DeviceStateChangedKey, OnDeviceStateChangedMessage);
        base.OnUnLoad();
    }

    /// <summary>
    /// 主题切换时调用 handler（只保留最后注册的一个；卸载时退订，再加载时重新订阅）
    /// </summary>
    protected void RegisterThemeChangedHandler(EventHandler<AppThemeType> handler)
    {
        if (_themeChangedHandler != null)
        {
            CommonAppConfig.AppThemeTypeChanged -= _themeChangedHandler;
        }
        _themeChangedHandler = handler;
        CommonAppConfig.AppThemeTypeChanged += handler;
    }

    /// <summary>
    /// 选中一项：记下选中的设备，有变化（或 isForce）时通知 OnTreeItemSelectChanged
    /// </summary>
    protected void OnSelectDeviceTreeItem(TreeItemModel? item, bool isForce = false)
    {
        var device = item as TreeDeviceItemModel;
        // A null item never short-circuits, and isForce skips the same-reference check. Both
        // message paths here pass true, so repeated selections always reach the hook.
        if (!isForce && item != null && ReferenceEquals(item, SelectedTreeItemModel))
        {
            return;
        }
        // Groups and other non-device items clear the selected device to null but are still passed
        // to the hook.
        SelectedTreeItemModel = device;
        OnTreeItemSelectChanged(item);
    }

    /// <summary>
    /// 单选变化：model 为设备、分组或 null
    /// </summary>
    protected virtual void OnTreeItemSelectChanged(TreeItemModel model)
    {
    }

    /// <summary>
    /// 多选变化：当前选中的全部设备
    /// </summary>
    protected virtual void OnTreeDeviceItemListSelectChanged(List<TreeDeviceItemModel> treeDeviceModelList)
    {
    }

    private void OnSelectDeviceTreeItemMessage(object? sender, MessageEventArgs e)
    {
        void Handle()
        {
            // The mode is set before either hook runs, so a later state-change message sees it,
            // and a single selection resets it to false.
            _isMultiSelected = e.Data is List<TreeDeviceItemModel>;
            if (e.Data is List<TreeDeviceItemModel> devices)
                OnTreeDeviceItemListSelectChanged(devices);
            else
                OnSelectDeviceTreeItem((e.Data as List<TreeItemModel>)?.FirstOrDefault(), true);
        }

        if (_isAsync)
            UiDispatcherProvider.Post(Handle);
        else
            UiDispatcherProvider.Invoke(Handle);
    }

    /// <summary>
    /// 持有的设备状态变化：当作该设备的一次新选中，交给 OnTreeItemSelectChanged（消息已在 UI 线程上发布）；
    /// 多选期间不处理，选中仍是多台设备
    /// </summary>
    private void OnDeviceStateChangedMessage(object? sender, MessageEventArgs e)
    {
        // Matches by SN rather than by reference, so a replaced device object with the same SN
        // still triggers and then becomes SelectedTreeItemModel.
        if (!_isMultiSelected && e.Data is TreeDeviceItemModel device && SelectedTreeItemModel != null && device.SN == SelectedTreeItemModel.SN)
            OnSelectDeviceTreeItem(device, true);
    }
}
