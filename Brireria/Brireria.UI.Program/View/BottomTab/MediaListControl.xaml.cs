/*
 * Code-behind for a WPF media list control that shows items in a grid and passes settings and user
 * actions to a MediaListControlViewModel taken from DataContext. IsImageOnly and
 * UnsupportedFileTypes are copied into the view model when they change and again on Loaded, so a
 * value set before the view model is attached still reaches it. ProgramWidth, ProgramHeight and
 * ProgramType are copied into the TabItemDragHandler created in the constructor, with sizes
 * truncated to int. On Loaded the control refreshes the list, gives the view model its scroll
 * callbacks and subscribes to the "RefreshMediaList" message. Unloaded removes that subscription.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GongSolutions.Wpf.DragDrop;
using Brireria.Base.Utils.Models.Enum;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Component.Base;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.ViewModel.BottomTab;
using WPF.UI.Toolkit.Controls.ItemsControls;
using Base.MessageCenter;

namespace Brireria.UI.Program.View.BottomTab;

/// <summary>
///      列表控件
/// </summary>
public partial class MediaListControl : TabWidgetListControl
{
    #region Dependcy Properties

    public static readonly DependencyProperty IsImageOnlyProperty =
        DependencyProperty.Register(nameof(IsImageOnly), typeof(bool), typeof(MediaListControl),
            new PropertyMetadata(default(bool), OnIsImageOnlyChanged));

    public bool IsImageOnly
    {
        get => (bool)GetValue(IsImageOnlyProperty);
        set => SetValue(IsImageOnlyProperty, value);
    }

    /// <summary>
    /// Does nothing unless DataContext is already a MediaListControlViewModel. In that case the
    /// value is applied later by MediaListControl_OnLoaded.
    /// </summary>
    private static void OnIsImageOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MediaListControl control)
        {
            if (control.DataContext is MediaListControlViewModel vm)
            {
                vm.IsImageOnly = (bool)e.NewValue;
            }
        }
    }

    public static readonly DependencyProperty UnsupportedFileTypesProperty =
        DependencyProperty.Register(nameof(UnsupportedFileTypes), typeof(IReadOnlyCollection<MediaStoreType>),
            typeof(MediaListControl), new PropertyMetadata(null, OnUnsupportedFileTypesChanged));

    public IReadOnlyCollection<MediaStoreType> UnsupportedFileTypes
    {
        get => (IReadOnlyCollection<MediaStoreType>)GetValue(UnsupportedFileTypesProperty);
        set => SetValue(UnsupportedFileTypesProperty, value);
    }

    /// <summary>
    /// Like OnIsImageOnlyChanged, the collection is handed over as is. If DataContext is not the
    /// view model yet, Loaded copies it instead.
    /// </summary>
    private static void OnUnsupportedFileTypesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MediaListControl control)
        {
            if (control.DataContext is MediaListControlViewModel vm)
            {
                vm.UnsupportedFileTypes = (IReadOnlyCollection<MediaStoreType>)e.NewValue;
            }
        }
    }

    /// <summary>
    /// Has no default value, so the constructor assigns a TabItemDragHandler. The size and type
    /// callbacks only act while DragHandler is that type; any other IDragSource makes them no-ops.
    /// </summary>
    public static readonly DependencyProperty DragHandlerProperty =
        DependencyProperty.Register(nameof(DragHandler),
            typeof(IDragSource), typeof(MediaListControl));

    /// <summary>
    /// 拖动处理对象
    /// </summary>
    public IDragSource DragHandler
    {
        get => GetValue(DragHandlerProperty) as IDragSource;
        set => SetValue(DragHandlerProperty, value);
    }

    public static readonly DependencyProperty DropHandlerProperty =
        DependencyProperty.Register(nameof(DropHandler),
            typeof(IDropTarget), typeof(MediaListControl));

    /// <summary>
    /// 放置处理类
    /// </summary>
    public IDropTarget DropHandler
    {
        get => GetValue(DropHandlerProperty) as IDropTarget;
        set => SetValue(DropHandlerProperty, value);
    }

    /// <summary>
    /// 导入命令
    /// </summary>
    public static readonly DependencyProperty ImportCommandProperty =
        DependencyProperty.Register(nameof(ImportCommand), typeof(ICommand),
            typeof(MediaListControl), new FrameworkPropertyMetadata());

    public ICommand ImportCommand
    {
        get => GetValue(ImportCommandProperty) as ICommand;
        set => SetValue(ImportCommandProperty, value);
    }

    /// <summary>
    /// 导入提示文字
    /// </summary>
    public static readonly DependencyProperty ImportClickTextProperty =
        DependencyProperty.Register(nameof(ImportClickText), typeof(string),
            typeof(MediaListControl));

    public string ImportClickText
    {
        get => (string)GetValue(ImportClickTextProperty);
        set => SetValue(ImportClickTextProperty, value);
    }

    /// <summary>
    /// 点击导入之前提示文字
    /// </summary>
    public static readonly DependencyProperty ImportClickBeforeTextProperty =
        DependencyProperty.Register(nameof(ImportClickBeforeText), typeof(string),
            typeof(MediaListControl));

    public string ImportClickBeforeText
    {
        get => (string)GetValue(ImportClickBeforeTextProperty);
        set => SetValue(ImportClickBeforeTextProperty, value);
    }

    /// <summary>
    /// 点击导入替代提示文字
    /// </summary>
    public static readonly DependencyProperty ImportClickAlterTextProperty =
        DependencyProperty.Register(nameof(ImportClickAlterText), typeof(string),
            typeof(MediaListControl));

    public string ImportClickAlterText
    {
        get => (string)GetValue(ImportClickAlterTextProperty);
        set => SetValue(ImportClickAlterTextProperty, value);
    }

    /// <summary>
    /// The default is 100.0. A change callback does not run for the default, so while the width
    /// stays at 100 the drag handler keeps its own initial value unless UpdateProgramSize is
    /// called.
    /// </summary>
    public static readonly DependencyProperty ProgramWidthProperty =
        DependencyProperty.Register(nameof(ProgramWidth), typeof(double),
            typeof(MediaListControl), new PropertyMetadata(100.0, OnProgramWidthPropertyChanged));

    /// <summary>
    /// 节目的宽度
    /// </summary>
    public double ProgramWidth
    {
        get => (double)GetValue(ProgramWidthProperty);
        set => SetValue(ProgramWidthProperty, value);
    }

    public static readonly DependencyProperty ProgramTypeProperty =
        DependencyProperty.Register(nameof(ProgramType), typeof(ProgramType),
            typeof(MediaListControl), new PropertyMetadata(default(ProgramType), OnProgramTypePropertyChanged));

    public ProgramType ProgramType
    {
        get => (ProgramType)GetValue(ProgramTypeProperty);
        set => SetValue(ProgramTypeProperty, value);
    }

    /// <summary>
    /// The cast truncates toward zero, so a width of 1919.7 reaches the drag handler as 1919. A
    /// DragHandler replaced after this change does not get the width until UpdateProgramSize runs.
    /// </summary>
    private static void OnProgramWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MediaListControl control)
        {
            if (control.DragHandler is TabItemDragHandler dh)
            {
                if (e.NewValue is double width)
                {
                    dh.ProgramWidth = (int)width;
                }
            }
        }
    }

    private static void OnProgramHeightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MediaListControl control)
        {
            if (control.DragHandler is TabItemDragHandler dh)
            {
                if (e.NewValue is double height)
                {
                    dh.ProgramHeight = (int)height;
                }
            }
        }
    }

    /// <summary>
    /// UpdateProgramSize does not copy ProgramType, so this callback is the only path that sends
    /// the type to the drag handler.
    /// </summary>
    private static void OnProgramTypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MediaListControl control)
        {
            if (control.DragHandler is TabItemDragHandler dh)
            {
                if (e.NewValue is ProgramType type)
                {
                    dh.ProgramType = type;
                }
            }
        }
    }

    /// <summary>
    /// Same default and same behaviour as ProgramWidth. Heights are truncated to int in
    /// OnProgramHeightPropertyChanged.
    /// </summary>
    public static readonly DependencyProperty ProgramHeightProperty =
        DependencyProperty.Register(nameof(ProgramHeight), typeof(double),
            typeof(MediaListControl), new PropertyMetadata(100.0, OnProgramHeightPropertyChanged));

    /// <summary>
    /// 节目的高度
    /// </summary>
    public double ProgramHeight
    {
        get => (double)GetValue(ProgramHeightProperty);
        set => SetValue(ProgramHeightProperty, value);
    }

    #endregion

    public MediaListControl()
    {
        InitializeComponent();
        // Assigned after InitializeComponent. A DragHandler value set later on this control
        // replaces this instance and stops the ProgramWidth, ProgramHeight and ProgramType
        // forwarding.
        DragHandler = new TabItemDragHandler();
    }

    /// <summary>
    /// 控件加载完成后处理
    /// </summary>
    private void MediaListControl_OnLoaded(object sender, RoutedEventArgs e)
    {
        // The two filter values are copied before OnRefreshList, so the refresh sees the current
        // property values and not ones that failed to reach the view model earlier.
        if (DataContext is MediaListControlViewModel vm)
        {
            vm.IsImageOnly = IsImageOnly;
            vm.UnsupportedFileTypes = UnsupportedFileTypes;
            vm.OnRefreshList(); // 主动加载数据文件
            // The view model gets these delegates so it can scroll the grid without a reference to
            // the control.
            vm.OnScrollToSelectedItem = ScrollToSelectedItem;
            vm.OnScrollToTop = ScrollToTop;
        }

        // Loaded can fire more than once. The matching Unsubscribe in MediaListControl_OnUnloaded
        // keeps subscribe and unsubscribe in pairs.
        MessageCenter.Instance.Subscribe("RefreshMediaList", OnRefreshMediaListEvent);
    }

    /// <summary>
    /// 更新拖动处理对象中的节目配置信息
    /// </summary>
    public void UpdateProgramSize()
    {
        // Call this when DragHandler was replaced, or when the sizes are still at their defaults,
        // because the change callbacks do not fire in either case.
        if (DragHandler is TabItemDragHandler dh)
        {
            dh.ProgramWidth = (int)ProgramWidth;
            dh.ProgramHeight = (int)ProgramHeight;
        }
    }

    /// <summary>
    /// 清除控件中所有条目的选中状态
    /// </summary>
    public void ClearSelection()
    {
        if (DataContext is MediaListControlViewModel vm)
        {
            vm.ClearSelection();
        }
    }

    /// <summary>
    /// 划动选择开始前
    /// </summary>
    private void MediaGrid_OnBoxSelectionStarting(object sender, System.EventArgs e)
    {
        // Runs before a drag-box selection starts so the view model can reset its checked state
        // first.
        if (DataContext is MediaListControlViewModel vm)
        {
            vm.InitFileItemChecked();
        }
    }

    /// <summary>
    /// 选中条目变化
    /// </summary>
    private void MediaGrid_OnSelectionChanged(object sender, VirtualizingWrapPanelGridSelectionChangedEventArgs e)
    {
        if (DataContext is MediaListControlViewModel vm)
        {
            // Only selected entries of type AbsDragWidgetItem are kept. If none qualify, an empty
            // list is passed, which the view model receives as having no selection.
            var items = e.SelectedItems.OfType<AbsDragWidgetItem>().ToList();
            vm.SetFileItemValue(items);
        }
    }

    /// <summary>
    /// 按下快捷键
    /// </summary>
    private void MediaGrid_OnKeyboardCommandRequested(object sender, VirtualizingWrapPanelGridKeyboardCommandEventArgs e)
    {
        // Without the view model, every keyboard command is ignored.
        if (DataContext is not MediaListControlViewModel vm)
        {
            return;
        }

        // Only SelectAll and Delete are handled. Any other command falls through without effect.
        if (e.Command == VirtualizingWrapPanelGridKeyboardCommand.SelectAll)
        {
            vm.SelectAll();
            return;
        }

        if (e.Command == VirtualizingWrapPanelGridKeyboardCommand.Delete)
        {
            vm.DeleteKey();
            return;
        }
    }

    private void MediaItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The item's mouse-up is passed to the grid so the grid itself handles click selection for
        // that item.
        mediaGrid.HandleItemMouseLeftButtonUp(e);
    }


    private void DeleteMedium_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menu)
        {
            return;
        }

        // The menu item's DataContext becomes the parameter of DeleteItemCommand. A null context
        // or a missing view model makes the click do nothing.
        var dc = menu.DataContext;
        if (dc != null)
        {
            if (DataContext is MediaListControlViewModel vm)
            {
                vm.DeleteItemCommand.Execute(dc);
            }
        }
    }

    private void MediaListControl_OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Removes the handler added on Loaded, so an unloaded control no longer refreshes its list
        // on "RefreshMediaList".
        MessageCenter.Instance.Unsubscribe("RefreshMediaList", OnRefreshMediaListEvent);
    }

    /// <summary>
    /// Same refresh that MediaListControl_OnLoaded runs, triggered by the "RefreshMediaList"
    /// message. It is ignored while DataContext is not the view model.
    /// </summary>
    private void OnRefreshMediaListEvent(object sender, MessageEventArgs e)
    {
        if (DataContext is MediaListControlViewModel vm)
        {
            vm.OnRefreshList(); // 主动加载数据文件
        }
    }

    /// <summary>
    /// 滚动列表至选中项
    /// </summary>
    public void ScrollToSelectedItem()
    {
        // Returns early when there is no view model or no list yet.
        if (DataContext is not MediaListControlViewModel vm ||
            vm.MediaItems == null)
        {
            return;
        }

        // Takes the first checked item in list order. With several checked items, the grid scrolls
        // to the earliest one, and with none it does not scroll.
        var item = vm.MediaItems.FirstOrDefault(item => item.IsChecked);
        if (item != null)
        {
            mediaGrid.ScrollToItem(item);
        }
    }

    /// <summary>
    /// 滚动列表至顶部
    /// </summary>
    public void ScrollToTop()
    {
        // Passed to the view model as OnScrollToTop in MediaListControl_OnLoaded.
        mediaGrid.ScrollToTop();
    }
}
