/*
 * Backs the property panel of a table widget. It mirrors the widget's TableInfo display style into
 * three display flags (static, page switch, scroll), a page duration, an entry animation and a
 * scroll speed. Each panel change reaches ModelPropertyChanged, which writes the value back into
 * the shared TableInfo, refreshes the preview and saves. OnSetWidgetData must run when a widget is
 * selected: it detaches both handlers, loads or creates the TableInfo, seeds the panel from it,
 * and only then reattaches the handlers, so the seeding neither writes back nor saves. Editing and
 * importing both end in UpdateWidgetDataByFile, which checks the file's size, rebuilds the
 * metadata from the file and saves. IsDurationVisible and IsDurationEnabled are computed on each
 * read from IsJt, the display flags and the device kept by OnSetDeviceModel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;


using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.WindowsAPICodePack.Dialogs;

using Config;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Uitls;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.Models.JsonModel.Table;
using Brireria.Core.Program.Models.JsonModel;


using Brireria.UI.Common.Models;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.UI.Program.View;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.View.BottomTab;
using Brireria.Core.Program.ProgramCheck;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.ViewModel.RightProperty.Table;

/// <summary>
/// 表格控件属性面板 ViewModel
/// 职责：处理 UI 交互逻辑（用户输入、事件验证）
/// </summary>
public class TablePropertyControlViewModel : WidgetPropertyBaseViewModel
{
    /// <summary>
    /// 表格最大导入单元格数（行数 × 列数）。防止超大表格导致 OOM。
    /// </summary>
    private const int MaxImportCells = 10000;
    #region Constructors

    //  1. 私有字段
    //  2. 构造函数         ← 初始化
    //  3. 公共属性         ← 供 View 使用
    //  4. 设备相关属性
    //  5. 媒体文件属性
    //  6. 播放样式属性
    //  7. 动画属性
    //  8. 字幕属性
    //  9. 公共方法
    // 10. 事件处理器       ← 先声明字段
    // 11. 私有方法
    /// <inheritdoc/>
    public override void OnSetDeviceModel(DeviceModel deviceModel)
    {
        base.OnSetDeviceModel(deviceModel);

        // 保存设备模型，用于判断设备能力
        _deviceModel = deviceModel;

        // 记录设备能力集是否支持页面按时长播放
        if (deviceModel != null)
        {
            // The capability is read here only for the debug log below; IsDurationEnabled asks for
            // it again from _deviceModel on every read.
            var supportsPageDuration = DeviceModelExtension.IsSupportPageDuration(deviceModel);
            NLogHelper.LogDebug($"表格媒体播放时长控制：设备 {deviceModel.Sn} (产品: {deviceModel.ProductName}) 是否支持页面按时长播放: {supportsPageDuration}");
        }
        else
        {
            NLogHelper.LogDebug($"表格媒体播放时长控制：设备模型为空，使用默认能力集（不支持页面按时长播放）");
        }

        // 刷新播放时长显示和可用性（设备型号切换会影响 IsDurationEnabled）
        RaisePropertyChanged(nameof(IsDurationVisible));
        RaisePropertyChanged(nameof(IsDurationEnabled));
    }

    /// <summary>
    /// Kept from OnSetDeviceModel and read on every IsDurationEnabled get in page-switch and scroll
    /// styles; it may be null and is still passed to IsSupportPageDuration in that case.
    /// </summary>
    private DeviceModel _deviceModel;
    /// <summary>
    /// Captured in OnSetWidgetData only when the preview manager returns a TableWidgetPreview for
    /// the selected UUID; otherwise the earlier value stays, and OnUpdatePreviewDataSource does
    /// nothing while it is null.
    /// </summary>
    private TableWidgetPreview previewWidget;
    /// <summary>
    /// Wraps the base flag so that a real change also re-notifies both duration properties, which
    /// return false for JT programs.
    /// </summary>
    public bool IsJt
    {
        get => base.IsJt;
        set
        {
            if (base.IsJt != value)
            {
                base.IsJt = value;
                RaisePropertyChanged(nameof(IsDurationVisible));
                RaisePropertyChanged(nameof(IsDurationEnabled));
            }
        }
    }

    /// <summary>
    /// Upper bound offered to the view for the animation duration. OnSetWidgetData first sets it to
    /// the widget Duration, then initAnimation and the RemainDuration setter keep it equal to the
    /// page duration.
    /// </summary>
    private long _maxAnimation;
    public long MaxAnimation
    {
        set { SetProperty(ref _maxAnimation, value); }
        get { return _maxAnimation; }
    }
    /// <summary>
    /// Every command's can-execute returns true. AnimationTypeList is built once here, because
    /// initAnimation and the page-switch default in ModelPropertyChanged look items up in it.
    /// </summary>
    public TablePropertyControlViewModel()
    {
        EidtBtnCommand = new DelegateCommand<object>(OnEditBtnCommand, (arg) => true);
        InportBtnCommand = new DelegateCommand<object>(OnInportBtnCommand, (arg) => true);
        DisplayTypeChange = new DelegateCommand<object>(OnDisplayChanged, (arg) => true);
        AnimationSearchCommand = new DelegateCommand<object>(OnAnimationSearchCommand, (arg) => true);
        AnimationTypeList = new ObservableCollection<MemberValue>(new MemberValue().GetAnimationTypeList());
        IsPageStatic = true;
    }

    #endregion



    #region Public Properties

    private ObservableCollection<DragWidgetItem<WidgetMediaStore>> _widgetItems = new ObservableCollection<DragWidgetItem<WidgetMediaStore>>();
    /// <summary>
    /// 表格元素
    /// </summary>
    public ObservableCollection<DragWidgetItem<WidgetMediaStore>> WidgetItems
    {
        // Unlike the SetProperty-based properties, this setter raises the notification even when
        // the same collection is assigned again.
        set { _widgetItems = value; RaisePropertyChanged(nameof(WidgetItems)); }
        get { return _widgetItems; }
    }

    
    private string _filterText;
    /// <summary>
    /// 过滤
    /// </summary>
    public string FilterText
    {
        set { SetProperty(ref _filterText, value); }
        get { return _filterText; }
    }

    private OfficeFilterType _filterType;
    /// <summary>
    /// 过滤类型
    /// </summary>
    public OfficeFilterType FilterType
    {
        set { SetProperty(ref _filterType, value); }
        get { return _filterType; }
    }

    private SortModel _sortModel;
    /// <summary>
    /// 排序模型
    /// </summary>
    public SortModel SortModel
    {
        set { SetProperty(ref _sortModel, value); }
        get { return _sortModel; }
    }

    private Visibility _noDataVisibility;
    /// <summary>
    /// 没有数据
    /// </summary>
    public Visibility NoDataVisibility
    {
        set { SetProperty(ref _noDataVisibility, value); }
        get { return _noDataVisibility; }
    }

    /// <summary>
    /// Both this flag and _isPageSwitch start true. initAnimation and OnDisplayChanged later leave
    /// exactly one of the three display flags set.
    /// </summary>
    private bool _isPageStatic = true;

    public bool IsPageStatic
    {
        get => _isPageStatic;
        set 
        { 
            var previousValue = _isPageStatic;
            // The old value is read first because SetProperty overwrites the field by reference.
            // The log and both refreshes run only when SetProperty reports a change.
            if (SetProperty(ref _isPageStatic, value))
            {
                NLogHelper.LogDebug($"表格媒体播放时长控制：显示样式已变更 静态: {previousValue} -> {value}，将更新播放时长显示和可用性状态");
                RaisePropertyChanged(nameof(IsDurationVisible));
                RaisePropertyChanged(nameof(IsDurationEnabled));
            }
        }
    }

    private bool _isPageSwitch = true;

    public bool IsPageSwitch
    {
        get => _isPageSwitch;
        set 
        { 
            var previousValue = _isPageSwitch;
            if (SetProperty(ref _isPageSwitch, value))
            {
                NLogHelper.LogDebug($"表格媒体播放时长控制：显示样式已变更 翻页: {previousValue} -> {value}，将更新播放时长显示和可用性状态");
                RaisePropertyChanged(nameof(IsDurationVisible));
                RaisePropertyChanged(nameof(IsDurationEnabled));
            }
        }
    }

    /// <summary>
    /// Starts false. It follows the same change, log and refresh pattern as the other two display
    /// flags.
    /// </summary>
    private bool _isScroll;
    public bool IsScroll
    { 
        get => _isScroll;
        set 
        {
            var previousValue = _isScroll;
            if (SetProperty(ref _isScroll, value))
            {
                NLogHelper.LogDebug($"表格媒体播放时长控制：显示样式已变更 滚动: {previousValue} -> {value}，将更新播放时长显示和可用性状态");
                RaisePropertyChanged(nameof(IsDurationVisible));
                RaisePropertyChanged(nameof(IsDurationEnabled));
            }
        }
    }

    /// <summary>
    /// 是否显示播放时长控件
    /// </summary>
    public bool IsDurationVisible
    {
        // There is no backing field, so every change to IsJt or a display flag must raise this
        // name. Apart from JT programs the result is always true; the style string only feeds the
        // log and checks static, then switch, then scroll.
        get
        {
            // JT 节目不显示播放时长
            if (IsJt)
            {
                NLogHelper.LogDebug($"表格媒体播放时长控制：IsDurationVisible = false (原因: JT节目)");
                return false;
            }
            
            // 所有显示样式（静态、翻页、滚动）都显示播放时长控件
            var displayStyle = IsPageStatic ? "STATIC" : IsPageSwitch ? "PAGE_SWITCH" : IsScroll ? "SCROLL" : "UNKNOWN";
            NLogHelper.LogDebug($"表格媒体播放时长控制：IsDurationVisible = true (显示样式: {displayStyle})");
            return true;
        }
    }

    /// <summary>
    /// 是否启用播放时长控件（可编辑）
    /// 
    /// 静态: 始终启用
    /// 翻页/滚动:
    ///   支持页面时长播放的设备（如T系列）: 不可编辑（由页面数量决定总时长）
    ///   不支持页面时长播放的设备（如终端机）: 可编辑
    /// </summary>
    public bool IsDurationEnabled
    {
        // Decision order: a JT program gives false, static gives true, and switch or scroll give
        // true only when the device does not support page duration. Example: PAGE_SWITCH on a
        // device whose capability reports page-duration support gives supportsPageDuration true,
        // so the result is false.
        get
        {
            // JT 节目不允许编辑播放时长（与前端行为一致）
            if (IsJt)
            {
                NLogHelper.LogDebug($"表格媒体播放时长控制：IsDurationEnabled = false (原因: JT节目)");
                return false;
            }
            
            // 静态模式：始终可用
            if (IsPageStatic)
            {
                NLogHelper.LogDebug($"表格媒体播放时长控制：IsDurationEnabled = true (显示样式: STATIC，静态时始终可用)");
                return true;
            }
            
            // 翻页/滚动模式：根据设备能力集决定
            if (IsPageSwitch || IsScroll)
            {
                // This runs on every read, including repeated reads by bindings, so each read also
                // writes a debug line.
                bool supportsPageDuration = DeviceModelExtension.IsSupportPageDuration(_deviceModel);
                bool isEnabled = !supportsPageDuration;
                string deviceInfo = _deviceModel != null ? $"设备 {_deviceModel.Sn}" : "设备为空";
                string displayStyle = IsPageSwitch ? "PAGE_SWITCH" : "SCROLL";
                string reason = supportsPageDuration
                    ? $"设备支持页面按时长播放，{displayStyle}时禁用播放时长编辑"
                    : $"设备不支持页面按时长播放，{displayStyle}时允许编辑播放时长";
                NLogHelper.LogDebug($"表格媒体播放时长控制：IsDurationEnabled = {isEnabled} (显示样式: {displayStyle}, {deviceInfo}, 能力集IsSupportPageDuration: {supportsPageDuration}, 原因: {reason})");
                return isEnabled;
            }
            
            // 其他情况（不应该出现）
            NLogHelper.LogDebug($"表格媒体播放时长控制：IsDurationEnabled = true (显示样式: UNKNOWN，其他情况默认可用)");
            // Reached only when all three display flags are false.
            return true;
        }
    }

    /// <summary>
    /// 展示样式变化事件命令
    /// </summary>
    public ICommand DisplayTypeChange{get;set;}
    /// <summary>
    /// 展示样式变化事件触发函数
    /// </summary>
    /// <param name="obj"></param>
    private void OnDisplayChanged(object obj)
    {
        // The parameter is compared as an object with the strings "Page_Scroll" and "Page_Switch".
        // Any other value, including null, selects static.
        if (object.Equals(obj, "Page_Scroll"))
        {
            // The chosen flag is set first. Its change reaches ModelPropertyChanged, which writes
            // the matching SwitchingType and saves. The flags cleared afterwards hit that
            // handler's early return, so they do not overwrite the type.
            IsScroll = true;
            IsPageSwitch = false;
            IsPageStatic = false;
        }
        else if (object.Equals(obj, "Page_Switch"))
        {
            IsScroll = false;
            IsPageSwitch = true;
            IsPageStatic = false;
        }
        else
        {
            IsPageSwitch = false;
            IsScroll = false;
            IsPageStatic = true;
        }
        
        // 刷新播放时长显示和可用性
        RaisePropertyChanged(nameof(IsDurationVisible));
        // The flag setters already raise both names on a change. These explicit raises also fire
        // when the style that is already selected is chosen again.
        RaisePropertyChanged(nameof(IsDurationEnabled));
    }

    /// <summary>
    /// Defaults to 1000. The clamp log in InAnimationDuration treats this value and the animation
    /// duration as milliseconds.
    /// </summary>
    private int _remainDuration = 1000;
    /// <summary>
    /// 每页时长
    /// </summary>
    public int RemainDuration
    {
        set {
            // On a change, MaxAnimation follows the page duration and the entry animation is
            // shortened to fit. Example: RemainDuration goes from 1000 to 500 while
            // InAnimationDuration is 800, so the animation becomes 500; raising the page back to
            // 1000 leaves it at 500.
            if(SetProperty(ref _remainDuration, value))
            {
                MaxAnimation = value;
                if (InAnimationDuration > value)
                    InAnimationDuration = value;

            }
        }
        get { return _remainDuration; }
    }

    private string _AnimationName;
    /// <summary>
    /// 特效名称
    /// </summary>
    public string AnimationName
    {
        set { SetProperty(ref _AnimationName, value); }
        get { return _AnimationName; }
    }

    private MemberValue _selectedAnimationType;
    /// <summary>
    /// 特效类型
    /// </summary>
    public MemberValue SelectedAnimationType
    {
        set
        {
            // IsMaxAnimationEnabled is recomputed on every assignment, even when the value is
            // unchanged. Only an item whose ResourceKey is "AnimationType1" turns it off; null
            // turns it on.
            SetProperty(ref _selectedAnimationType, value);
            if(value!=null && value.ResourceKey == "AnimationType1")
            {
                IsMaxAnimationEnabled = false;
            }
            else
            {
                IsMaxAnimationEnabled = true;
            }
        }
        get { return _selectedAnimationType; }
    }

    /// <summary>
    /// Stays false until SelectedAnimationType is first assigned.
    /// </summary>
    private bool _isMaxAnimationEnabled;
    /// <summary>
    /// 每页最大动画时长
    /// </summary>
    public bool IsMaxAnimationEnabled
    {
        set { SetProperty(ref _isMaxAnimationEnabled, value); }
        get { return _isMaxAnimationEnabled; }
    }

    private ObservableCollection<MemberValue> _animationTypeList;
    /// <summary>
    /// 动画类型列表
    /// </summary>
    public ObservableCollection<MemberValue> AnimationTypeList
    {
        set { SetProperty(ref _animationTypeList, value); }
        get { return _animationTypeList; }
    }

    /// <summary>
    /// 下拉框搜索
    /// </summary>
    public ICommand AnimationSearchCommand { get;set; }

    /// <summary>
    /// 搜索结果返回
    /// </summary>
    /// <param name="obj"></param>
    public void OnAnimationSearchCommand(object obj)
    {
        // Parameters that are not a MemberValue are ignored. SelectedAnimationType is assigned
        // last, and its change is written into TabMediaInfoData by ModelPropertyChanged.
        if (obj is MemberValue mv)
        {
            AnimationName = mv.Member;
            SelectedAnimationType = mv;
        }
    }

    private long _inAnimationDuration;
    /// <summary>
    /// 特效时长
    /// </summary>
    public long InAnimationDuration
    {
        set
        {
            // The clamp applies only when RemainDuration is positive; with 0 or a negative value,
            // any duration is stored. Example: RemainDuration 1000 and an input of 1500 stores
            // 1000 and logs the adjustment.
            var actualValue = value;
            // 限制动画时长不超过每页时长
            if (RemainDuration > 0 && actualValue > RemainDuration)
            {
                actualValue = RemainDuration;
                NLogHelper.LogDebug($"特效时长 {value}ms 超过每页时长 {RemainDuration}ms，已自动调整为 {RemainDuration}ms");
            }
            SetProperty(ref _inAnimationDuration, actualValue);
        }
        get { return _inAnimationDuration; }
    }

    /// <summary>
    /// 滚动速度
    /// </summary>
    private int _speedStep = 3;
    /// <summary>
    /// Defaults to 3. ModelPropertyChanged copies it into ScrollAttributes.Effect.Speed, and
    /// initAnimation loads it back from there.
    /// </summary>
    public int SpeedStep
    {
        set { SetProperty(ref _speedStep, value); }
        get { return _speedStep; }
    }

    /// <summary>
    /// 表格媒体数据
    /// </summary>
    private TableInfo _tabMediaInfo;
    /// <summary>
    /// After initTabMediaInfo this is the same TableInfo object as the selected widget's Metadata,
    /// so the writes in ModelPropertyChanged change the widget's data in place before
    /// SaveWidgetData.
    /// </summary>
    public TableInfo TabMediaInfoData
    {
        set { SetProperty(ref _tabMediaInfo, value); }
        get { return _tabMediaInfo; }
    }

    #endregion



    #region Commands

    /// <summary>
    /// 编辑按钮命令
    /// </summary>
    public ICommand EidtBtnCommand { get; set; }

    /// <summary>
    /// 编辑按钮函数
    /// </summary>
    /// <param name="obj"></param>
    public void OnEditBtnCommand(object obj)
    {
        // Both are required because the container's layout width and height size the edit window.
        if (SelectWidgetContainer == null || SelectWidget == null) return;

        // 主动检查：在打开表格编辑弹窗前，检测表格是否超限
        var (isOverLimit, totalCells) = ProgramCheckManager.CheckTableWidgetCells(SelectWidget);
        // An over-limit table is never opened. The user is only offered deletion, and the method
        // returns whether or not they confirm.
        if (isOverLimit)
        {
            NLogHelper.LogWarn(LogModuleType.Proto, $"[TableOverLimit] 编辑入口拦截：表格超限 cells={totalCells} limit={MaxImportCells} widget={SelectWidget.Uuid}");
            // 显示确认弹窗，允许用户删除超限表格
            var dialogWindow = new DialogWindow(true);
            // The dialog appears only when its DataContext is a DialogBoxViewModel. ShowDialog
            // blocks until it closes, and DeleteSelectedWidget runs only from the confirm
            // callback.
            if (dialogWindow.DataContext is DialogBoxViewModel viewModel)
            {
                viewModel.SetDialogType(DialogType.Confirm);
                viewModel.Content = ResourceDictionaryManager.GetResource("Program_TableSizeExceeded_DeleteConfirm");
                viewModel.ConfirmCallback = () =>
                {
                    DeleteSelectedWidget();
                };
                dialogWindow.ShowDialog();
            }
            return;
        }

        var filePath = string.Empty;
        if (SelectWidget?.OriginalDataSource != null)
        {
            // With an existing source, the editor works on a copy in TableMediaFolder named
            // widgetId_fileName; for example, widget 7 with source data.xlsx gives 7_data.xlsx.
            // The copy is made only when it is missing and the source exists, so an earlier
            // working copy is reused.
            var startupMediaPath = $"{SelectWidget.widgetId}_{Path.GetFileName(SelectWidget.OriginalDataSource)}";
            filePath = Path.Combine(CommonFolderHelper.TableMediaFolder, startupMediaPath);
            if (!File.Exists(filePath) && File.Exists(SelectWidget.OriginalDataSource))
            {
                FileHelper.Copy(SelectWidget.OriginalDataSource, filePath, true);
            }
        }
        else
        {
            // 始终使用 UUID，不回退到显示顺序，与画布渲染保持一致
            filePath = Path.Combine(CommonFolderHelper.TableMediaFolder, $"{SelectWidget.Uuid}.xlsx");
            // The UUID path is recorded before the file exists; the next check creates it.
            SelectWidget.OriginalDataSource = filePath;
        }
        // A template is copied only when neither the working path nor the recorded source exists.
        // InitTableFileFromTableInfo then fills it from the widget's current TableInfo, and the
        // source is pointed at the new file.
        if(!File.Exists(filePath) && !File.Exists(SelectWidget.OriginalDataSource))
        {
            var sourcePath = CommonFolderHelper.GetStartupPath("Template.xlsx", "Config");
            FileHelper.Copy(sourcePath, filePath, true);
            WidgetDataOperationHelper.InitTableFileFromTableInfo(SelectWidget, filePath);
            SelectWidget.OriginalDataSource = filePath;
        }

        // The extension must be accepted by TableEditWindow.Excel and the file must exist by now;
        // otherwise the unsupported-media message is shown.
        var isExcel = !string.IsNullOrEmpty(filePath) && TableEditWindow.Excel.ContainsIgnoreCase(System.IO.Path.GetExtension(filePath));
        if (!isExcel || !File.Exists(filePath))
        {
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_MediaNoSupport"), ResultType.Error);
            return;
        }

        // 编辑表格回调
        var editWidget = SelectWidget;
        // editWidget pins the widget being edited, so a later save still updates it even if the
        // selection changes. The callback's filePath parameter shadows the local and is the path
        // the editor hands back; when it differs from the recorded source, the old file is deleted
        // before UpdateWidgetDataByFile records the new one.
        TableEditWindow tableEdit = TableEditWindow.GetInstance(Convert.ToInt32(SelectWidgetContainer.Layout.width), Convert.ToInt32(SelectWidgetContainer.Layout.height), filePath, filePath =>
        {
            if (filePath != editWidget.OriginalDataSource)
            {
                // 保存成功后，把旧的删除
                if (File.Exists(editWidget.OriginalDataSource))
                {
                    FileHelper.TryDeleteFile(editWidget.OriginalDataSource);
                }
            }
            // 保存文件路径到元素中,并更新到表格属性直接中
            UpdateWidgetDataByFile(editWidget, filePath);
        });
        // 设置JT标记，供编辑窗口的PropertyViewer使用
        tableEdit.IsJt = IsJt;
        // IsJt is assigned before Show, so the editor has the flag when it first appears.
        tableEdit.Show();
    }

    /// <summary>
    /// 导入按钮命令
    /// </summary>
    public ICommand InportBtnCommand { get; set; }

    /// <summary>
    /// 导入按钮函数
    /// </summary>
    /// <param name="obj"></param>
    public void OnInportBtnCommand(object obj)
    {
        // After the dialog returns Ok, three checks run in order: extension, existence on disk,
        // then OpenXML format. Any failure shows an error and returns without touching the widget.
        if (SelectWidget == null) return;
        var dlg = new CommonOpenFileDialog
        {
            Title = ResourceDictionaryManager.GetResource("PleaseSelectFiles", "Please select files"),
            AllowNonFileSystemItems = true,
            IsFolderPicker = false,
            Multiselect = false,
        };
        // The same list builds the dialog filter, here "*.xlsx", and drives the extension check
        // after the dialog.
        var exts = new List<string> { ".xlsx" };
        var filterStr = string.Join(";", exts.ConvertAll(x => "*" + x));
        dlg.Filters.Add(new CommonFileDialogFilter("Files", filterStr));
        var dialogResult = dlg.ShowDialog();
        if (dialogResult != CommonFileDialogResult.Ok)
        {
            return;
        }
        var filePath = dlg.FileName;
        var extension = System.IO.Path.GetExtension(filePath);
        // The extension is compared without regard to case, so ".XLSX" passes as well.
        if (!exts.Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            // The two early errors are shown through the application dispatcher; the format error
            // below goes through UiDispatcherProvider at User priority.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_MediaNoSupport"), ResultType.Error);
            }));
            return;
        }
        if (!File.Exists(filePath))
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_MediaNoSupport"), ResultType.Error);
            }));
            return;
        }

        // 【仅导入表格】硬拦截：非 OpenXML xlsx（如 ET/KSO 产生的 .xlsx）一律拒绝。
        // NPOI 没有 KSO/ET 专有 BIFF8 扩展的解析器，强行 Open 会在里面抛 Type.GetType("NLog.NLog")
        // 之类带历史拼写错误的内部错误并弹出 M1106。
        if (!WidgetDataOperationHelper.IsOpenXmlExcelFile(filePath))
        {
            NLogHelper.LogWarn(LogModuleType.Proto, $"导入表格被拦截，文件格式非 OpenXML xlsx。file={filePath}");
            UiDispatcherProvider.Invoke(() =>
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_MediaOpenError"), ResultType.Error);
            }, Base.Threading.UiDispatchPriority.User);
            return;
        }

        // isImport true is passed on to InitTableWidgetDataByFilePath; the size check inside
        // UpdateWidgetDataByFile still applies.
        UpdateWidgetDataByFile(SelectWidget, filePath, true);
    }

    /// <summary>
    /// 通过文件路径更新WidgetData数据
    /// </summary>
    /// <param name="widgetData"></param>
    /// <param name="filePath"></param>
    /// <param name="isImport"></param>
    private void UpdateWidgetDataByFile(WidgetData widgetData, string filePath, bool isImport = false)
    {
        // This is the shared end point for import and for the editor's save callback. Every
        // failure path shows an error and returns before Metadata is replaced or anything is
        // saved, and exceptions are logged and reported as an open error.
        try
        {
            // 【仅导入表格】导入时拦截过大的表格（行数×列数超过 MaxImportCells），
            // 避免后续创建大量画布 item 导致卡顿。拦截前先读取文件各项信息供日志排查。
            if (!WidgetDataOperationHelper.IsTableSizeWithinLimit(filePath, MaxImportCells, out var rows, out var cols, out var loadFailed))
            {
                // A load failure is checked first, so an unreadable file reports an open error
                // rather than a size error. Example: 200 rows by 60 columns is 12000 cells, above
                // MaxImportCells of 10000, so it is rejected with the size message.
                if (loadFailed)
                {
                    NLogHelper.LogWarn(LogModuleType.Proto, $"导入表格被拦截，文件加载失败。file={filePath}, rows={rows}, cols={cols}");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_MediaOpenError"), ResultType.Error);
                    return;
                }

                NLogHelper.LogWarn(LogModuleType.Proto, $"导入表格被拦截，表格内容过大。file={filePath}, rows={rows}, cols={cols}, maxCells={MaxImportCells}");
                // 行列数过大：明确提示用户原因，优先于文件格式提示
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_TableSizeExceeded"), ResultType.Error);
                return;
            }

            // 【重要】总是调用 InitTableWidgetDataByFilePath，即使是新控件（OriginalDataSource 为空）
            var temp = WidgetDataOperationHelper.InitTableWidgetDataByFilePath(widgetData, filePath, isImport);
            // A null result and metadata that is not a TableInfo both end in the open-error
            // message.
            var tableInfo = temp?.GetMetadata<TableInfo>();
            if (tableInfo == null)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_MediaOpenError"), ResultType.Error);
                return;
            }
            
            if (TabMediaInfoData != null)
            {
                // The panel's current display style object replaces the one built from the file,
                // so editing or re-importing keeps the chosen static, switch or scroll settings.
                tableInfo.Content.DisplayStyle = TabMediaInfoData.Content.DisplayStyle;
            }

            // 更新 metadata，确保保存时包含所有元素的信息
            widgetData.Metadata = tableInfo;
            
            // 保存所有控件数据到文件
            OnSetWidgetData(widgetData);
            // OnSetWidgetData has just pointed TabMediaInfoData at the new metadata, re-seeded the
            // panel and refreshed the preview, so this save writes the rebuilt table.
            SaveWidgetData();
        }
        catch (Exception ex)
        {
            NLogHelper.LogError($"import table {filePath} error",ex);
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_MediaOpenError"), ResultType.Error);
        }
    }

    #endregion



    #region Property Changed Handlers

    /// <summary>
    /// ModelPropertyChanged 和 SelectWidgetPropertyChanged 是事件处理器
    /// </summary>
    /// “执行某件事时做什么”的方法
    /// “当条件成立时做什么”，这种“被调用的方法”就叫 事件处理器（Event Handler）。
    /// 常见命名：OnXXX / XXX_Handler / XXX_Click
    /// 它们都是被 .NET 或 WPF 的机制调用，而不是你手动调用。
    /// 职责：
    /// 通常是事件发生后的反应
    /// 常用于 UI 元素交互、实例级通知等场景



    /// <summary>
    /// Model属性变更处理
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    /// "谁发出的事件（sender）以及事件的具体数据（e）"
    protected virtual void ModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Subscribed to this view model's own PropertyChanged, so every panel change lands here.
        // Cases that break, and any property name without a case, fall through to the preview
        // refresh and save at the end.
        switch (e.PropertyName)
        {
            case nameof(IsPageStatic):
                // Clearing a flag returns without saving; only the flag that becomes true writes
                // the type.
                if (!IsPageStatic) return;
                TabMediaInfoData.Content.DisplayStyle.Type = Core.Program.Models.Enums.SwitchingType.Static;
                break;
            case nameof(IsPageSwitch):
                if (!IsPageSwitch) return;
                TabMediaInfoData.Content.DisplayStyle.Type = Core.Program.Models.Enums.SwitchingType.Switch;
                // On the first switch to page mode with no animation chosen, the first list item
                // is selected. That assignment re-enters this handler for SelectedAnimationType
                // before the two model writes below run.
                if (SelectedAnimationType == null)
                {
                    SelectedAnimationType = AnimationTypeList.FirstOrDefault();
                    TabMediaInfoData.Content.DisplayStyle.PageSwitchAttributes.InAnimation.Type = SelectedAnimationType?.Mvalue ?? 0;
                    TabMediaInfoData.Content.DisplayStyle.PageSwitchAttributes.InAnimation.Duration = 1000;
                }
                break;
            case nameof(RemainDuration):
                TabMediaInfoData.Content.DisplayStyle.PageSwitchAttributes.RemainDuration = RemainDuration;
                break;
            case nameof(InAnimationDuration):
                TabMediaInfoData.Content.DisplayStyle.PageSwitchAttributes.InAnimation.Duration = InAnimationDuration;
                break;
            case nameof(SelectedAnimationType):
                TabMediaInfoData.Content.DisplayStyle.PageSwitchAttributes.InAnimation.Type = SelectedAnimationType?.Mvalue ?? 0;
                // Mvalue 0 forces the duration to 0. Any other type with a duration under 10 gets
                // min(1000, RemainDuration), or 1000 when RemainDuration is not positive. Example:
                // RemainDuration 600 gives 600, and RemainDuration 0 gives 1000.
                if (SelectedAnimationType?.Mvalue == 0)
                {
                    InAnimationDuration = 0;
                }
                else if (InAnimationDuration < 10)
                {
                    // 从"无动画"切换到其他动画时，将动画时长设为合理值（取较小值：1秒 和 RemainDuration）
                    var defaultDuration = Math.Min(1000, RemainDuration > 0 ? RemainDuration : 1000);
                    InAnimationDuration = defaultDuration;
                }
                break;
            case nameof(IsScroll):
                if (!IsScroll) return;
                TabMediaInfoData.Content.DisplayStyle.Type = Core.Program.Models.Enums.SwitchingType.Scroll;
                // Choosing scroll always resets the effect to ScrollStatic, through a parse of
                // that member's own name, and turns pixel-based speed off.
                TabMediaInfoData.Content.DisplayStyle.ScrollAttributes.Effect.MoveType = (Core.Program.Models.Enums.MoveType)Enum.Parse(typeof(Core.Program.Models.Enums.MoveType), Core.Program.Models.Enums.MoveType.ScrollStatic.ToString());
                TabMediaInfoData.Content.DisplayStyle.ScrollAttributes.Effect.SpeedByPixelEnable = false;
                break;
            case nameof(SpeedStep):
                TabMediaInfoData.Content.DisplayStyle.ScrollAttributes.Effect.Speed = SpeedStep;
                break;
            // Selection changes return before the preview refresh and save.
            case nameof(SelectWidget):
            case nameof(SelectWidgetContainer):
                return;
            case nameof(IsDurationVisible):
            case nameof(IsDurationEnabled):
                // 这些属性会在各自的 setter 中已经通过 RaisePropertyChanged 刷新，
                // 不需要在这里再次保存数据或刷新预览
                return;
        }
        // Reached by every case that breaks and by property names with no case.
        SetPreview();
        SaveWidgetData();
    }

    /// <summary>
    /// 选择的组件方法事件
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SelectWidgetPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The preview is looked up again by the selected UUID. A Duration change pushes the new
        // value to that preview and saves with the project duration recalculated; any other widget
        // change only saves.
        var previewWidget = PreviewManager.Instance.GetWidgetPreview(SelectWidget?.Uuid.ToString());
        if (e.PropertyName == nameof(WidgetData.Duration))
        {
            previewWidget?.SetWidgetDuration(SelectWidget == null ? 0 : SelectWidget.Duration);
            SetPreview();
            
            // 强制保存并重新计算 project_duration
            SaveWidgetDataWithDurationRecalculate(true);
            return;
        }
        SaveWidgetData();
    }


    #endregion

    #region Animation Commands


    #endregion
    #region Subtitle Commands
    #endregion



    #region Private Methods & Event Handlers
    
    #region 回调函数接口
    /// <summary>
    /// 获取Widget
    /// </summary>
    /// <param name="value"></param>
    protected override void OnSetWidgetData(WidgetData value)
    {
        // Handlers are removed before any field is seeded, so the seeding neither writes back nor
        // saves. Removing before the += also keeps each handler attached only once when the same
        // widget is set again.
        if (value == null)
        {
            return;
        }

        // initAnimation later overwrites this with RemainDuration.
        MaxAnimation = value.Duration;
        value.PropertyChanged -= SelectWidgetPropertyChanged;
        PropertyChanged -= ModelPropertyChanged;
        // The ZOrder is formatted into the localized "Program_Table" resource.
        WidgetOrderName = string.Format(ResourceDictionaryManager.GetResource("Program_Table"), value.ZOrder);
        if (PreviewManager.Instance.GetWidgetPreview(value.Uuid.ToString()) is TableWidgetPreview previewWidget)
        {
            this.previewWidget = previewWidget;
        }
        // initTabMediaInfo must come first because initAnimation dereferences TabMediaInfoData.
        initTabMediaInfo();
        initAnimation();
        SetPreview();
        value.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(SelectWidgetPropertyChanged);
        PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(ModelPropertyChanged);
    }

    /// <summary>
    /// Widget 双击回调：触发编辑按钮
    /// </summary>
    public override void OnWidgetDoubleClick()
    {
        // A null parameter is passed; OnEditBtnCommand does not read it.
        OnEditBtnCommand(null);
    }

    /// <summary>
    /// 动画相关的初始化
    /// </summary>
    private void initAnimation()
    {
        // Missing Content, PageSwitchAttributes, ScrollAttributes and Effect are created here, so
        // the later writes in ModelPropertyChanged do not need null checks. The stored style,
        // durations, animation type and speed are then copied into the panel properties.
        var tabMediaInfo = TabMediaInfoData;
        if (tabMediaInfo.Content == null)
        {
            tabMediaInfo.Content = new TableContent();
        }
        if (TabMediaInfoData.Content.DisplayStyle.PageSwitchAttributes == null)
        {
            TabMediaInfoData.Content.DisplayStyle.PageSwitchAttributes = new PageSwitchAttributes();
        }
        if (TabMediaInfoData.Content.DisplayStyle.ScrollAttributes == null)
        {
            TabMediaInfoData.Content.DisplayStyle.ScrollAttributes = new ScrollAttributes();
        }
        if (TabMediaInfoData.Content.DisplayStyle.ScrollAttributes.Effect == null)
        {
            TabMediaInfoData.Content.DisplayStyle.ScrollAttributes.Effect = new Core.Program.Models.JsonModel.ScrollEffect();
        }
        // Only the flag matching the stored type is set to true here. The other flags are
        // cleared.
        if (TabMediaInfoData.Content.DisplayStyle.Type == Core.Program.Models.Enums.SwitchingType.Switch)
        {
            // 翻页动画
            IsPageStatic = false;
            IsScroll = false;
            IsPageSwitch = true;
        }
        else if (TabMediaInfoData.Content.DisplayStyle.Type == Core.Program.Models.Enums.SwitchingType.Scroll)
        {
            IsPageStatic = false;
            IsPageSwitch = false;
            IsScroll = true;
        }
        else
        {
            // Any stored type other than Switch or Scroll, Static included, loads as static.
            IsPageSwitch = false;
            IsScroll = false;
            IsPageStatic = true;
        }

        // 刷新播放时长显示和可用性
        RaisePropertyChanged(nameof(IsDurationVisible));
        RaisePropertyChanged(nameof(IsDurationEnabled));
        
        if (TabMediaInfoData.Content?.DisplayStyle?.PageSwitchAttributes != null)
        {
            // RemainDuration is set before InAnimationDuration, so the animation clamp uses the
            // loaded page duration and a stored animation longer than the page is shortened.
            // SelectedAnimationType becomes null when no list item has the stored type.
            RemainDuration = TabMediaInfoData.Content.DisplayStyle.PageSwitchAttributes.RemainDuration;
            InAnimationDuration = TabMediaInfoData.Content.DisplayStyle.PageSwitchAttributes.InAnimation.Duration;
            SelectedAnimationType = AnimationTypeList.FirstOrDefault(x => x.Mvalue == TabMediaInfoData.Content.DisplayStyle.PageSwitchAttributes.InAnimation.Type);
            MaxAnimation = RemainDuration;
        }
        if (TabMediaInfoData.Content?.DisplayStyle?.ScrollAttributes?.Effect != null)
        {
            SpeedStep = TabMediaInfoData.Content.DisplayStyle.ScrollAttributes.Effect.Speed;
            // Loading also forces the stored effect to ScrollStatic with pixel speed off. This
            // edits TableInfo in place while the handlers are detached, so nothing is saved here.
            TabMediaInfoData.Content.DisplayStyle.ScrollAttributes.Effect.MoveType = (Core.Program.Models.Enums.MoveType)Enum.Parse(typeof(Core.Program.Models.Enums.MoveType), Core.Program.Models.Enums.MoveType.ScrollStatic.ToString());
            TabMediaInfoData.Content.DisplayStyle.ScrollAttributes.Effect.SpeedByPixelEnable = false;
        }
    }

    private void initTabMediaInfo()
    {
        // Metadata is used directly when it is already a TableInfo. Otherwise GetMetadata converts
        // it, or an empty TableInfo is created, and the result is stored back so the panel and the
        // widget share one object.
        if (SelectWidget?.Metadata is TableInfo tableInfo)
        {
            TabMediaInfoData = tableInfo;
        }
        else
        {
            TabMediaInfoData = SelectWidget?.GetMetadata<TableInfo>() ?? new TableInfo();
            SelectWidget.Metadata = TabMediaInfoData;
        }
    }
    #endregion

    /// <summary>
    /// 设置预览内容
    /// </summary>
    private void SetPreview()
    {
        // Always sends the whole TabMediaInfoData, not just the changed field.
        OnUpdatePreviewDataSource(TabMediaInfoData);
    }

    /// <summary>
    /// 预览更新数据源
    /// </summary>
    /// <param name="tabMediaInfoData"></param>
    protected virtual void OnUpdatePreviewDataSource(TableInfo tabMediaInfoData)
    {
        // Does nothing while no TableWidgetPreview has been captured.
        previewWidget?.SetSource(tabMediaInfoData);
    }

    #endregion
}
