/*
 * Drives a draggable floating AI button on a canvas and its three-item menu. The position is kept
 * as ratios in static fields, so resizes and new instances rescale to the last spot.
 * SetHostPosition is the one place that writes the button's Canvas.Left/Top, and it re-places the
 * menu above the button while the menu is visible. Hover opens the menu and leaving closes it
 * after a short timer. A press under the drag threshold is a click that toggles it. While open,
 * the host window is hooked so an outside click or deactivation closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brireria.UI.Program.ViewModel;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// AI 功能浮动入口：按钮常驻；悬停/点击弹出三项菜单（生成 / 美化 / 修改页面大小）。
/// 按钮可拖动，默认贴节目编辑区右下角；会话内保持拖动后的位置，菜单弹到按钮上方。
/// </summary>
public partial class AiEntryFloatingButton : UserControl
{
    /// <summary>
    /// The button's top-left is kept within the canvas size minus this value on each axis.
    /// </summary>
    private const double FabSize = 44d;
    private const double DefaultMarginRight = 30d;
    private const double DefaultMarginBottom = 30d;
    /// <summary>跨会话记住的悬浮球位置（归一化 0~1，按当前画布实际宽高重算绝对位置）。</summary>
    private static bool s_hasSessionOffset;
    /// <summary>
    /// These statics are shared by every instance, so a newly created button reopens at the same
    /// relative spot. The values 1,1 mean the bottom-right end of the allowed range.
    /// </summary>
    private static double s_normX = 1d;
    private static double s_normY = 1d;
    /// <summary>
    /// Pointer travel in pixels along either axis that turns a press into a drag.
    /// </summary>
    private const double DragThreshold = 4d;
    private const double MenuGapAboveFab = 10d;
    /// <summary>弹层根节点为阴影预留的边距，定位时补偿。</summary>
    private const double MenuShadowPad = 20d;
    /// <summary>离开按钮/菜单后延迟关闭，便于鼠标从球移到菜单上。</summary>
    private const int HoverCloseDelayMs = 120;

    /// <summary>
    /// _pressing spans from left-button down to button-up or lost capture. _dragging is set once
    /// the threshold is passed. _menuWasOpenOnPress lets the release act as a toggle.
    /// </summary>
    private bool _pressing;
    private bool _dragging;
    private bool _movedBeyondThreshold;
    private bool _menuWasOpenOnPress;
    private bool _outsideClickHooked;
    private DispatcherTimer? _hoverCloseTimer;
    private Point _pressCanvasPoint;
    private Point _pressHostOrigin;
    private Window? _hostWindow;

    public AiEntryFloatingButton()
    {
        InitializeComponent();

        Loaded += (_, _) => PlaceDefaultOrClamp();
        // Unloading closes the menu and unhooks the host window so its handlers no longer call
        // into this control.
        Unloaded += (_, _) =>
        {
            StopHoverCloseTimer();
            SetMenuOpen(false);
            DetachOutsideClickHook();
        };
        // The menu's size is only known after layout, so the menu is repositioned whenever that
        // size changes while it is visible.
        MenuPanel.SizeChanged += (_, _) =>
        {
            if (IsMenuOpen)
            {
                PlaceMenuAboveFab();
            }
        };
    }

    /// <summary>
    /// Null when DataContext is not a PlayListEditViewModel; the menu items then only close the
    /// menu.
    /// </summary>
    private PlayListEditViewModel? Vm => DataContext as PlayListEditViewModel;

    private bool IsMenuOpen => MenuPanel.Visibility == Visibility.Visible;

    #region 布局：整体自动摆放 + 记忆拖动偏移

    private void RootCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        PlaceDefaultOrClamp();

        if (IsMenuOpen)
        {
            PlaceMenuAboveFab();
        }
    }

    /// <summary>
    /// 已记忆位置时按归一化比例换算并夹紧在当前范围内；否则摆放到默认右下角位置并记住。
    /// </summary>
    private void PlaceDefaultOrClamp()
    {
        // 布局尚未就绪时先别急着定位（Loaded 可能早于具体像素尺寸）。
        if (RootCanvas.ActualWidth <= 0 || RootCanvas.ActualHeight <= 0)
        {
            // Nothing is lost by returning here, because RootCanvas_SizeChanged calls this again
            // once the canvas has a size.
            return;
        }

        if (s_hasSessionOffset)
        {
            // The remembered ratio is rescaled to the current canvas. For example, normX 0.96 on a
            // canvas 400 wide gives 0.96 × 356 ≈ 342.
            SetHostPosition(NormToLeft(s_normX), NormToTop(s_normY), remember: false);
            return;
        }

        // For example, an 800 × 600 canvas gives left 800 − 44 − 30 = 726 and top 600 − 44 − 30 =
        // 526.
        double defaultLeft = RootCanvas.ActualWidth - FabSize - DefaultMarginRight;
        double defaultTop = RootCanvas.ActualHeight - FabSize - DefaultMarginBottom;

        // Storing the default as ratios keeps the button proportionally near the bottom-right
        // corner after later resizes.
        SetHostPosition(ClampLeft(defaultLeft), ClampTop(defaultTop), remember: true);
    }

    private double MaxLeft() => Math.Max(0, RootCanvas.ActualWidth - FabSize);

    private double MaxTop() => Math.Max(0, RootCanvas.ActualHeight - FabSize);

    private double ClampLeft(double left) => Math.Max(0, Math.Min(left, MaxLeft()));

    private double ClampTop(double top) => Math.Max(0, Math.Min(top, MaxTop()));

    private double NormToLeft(double normX) => ClampLeft(normX * MaxLeft());

    private double NormToTop(double normY) => ClampTop(normY * MaxTop());

    private static double Clamp01(double value) => Math.Max(0, Math.Min(1, value));

    private void SetHostPosition(double left, double top, bool remember)
    {
        // Rounding keeps the button on whole pixels. Clamping again covers callers that pass
        // unclamped values.
        left = ClampLeft(Math.Round(left));
        top = ClampTop(Math.Round(top));

        Canvas.SetLeft(FabHost, left);
        Canvas.SetTop(FabHost, top);

        if (remember)
        {
            s_hasSessionOffset = true;
            double maxL = MaxLeft();
            double maxT = MaxTop();
            // A ratio is the position over the movable range; 726 of 756 stores about 0.96. A
            // canvas no larger than the button has no range, so 1 is stored.
            s_normX = maxL <= 0 ? 1 : Clamp01(left / maxL);
            s_normY = maxT <= 0 ? 1 : Clamp01(top / maxT);
        }

        if (IsMenuOpen)
        {
            PlaceMenuAboveFab();
        }
    }

    #endregion

    #region 弹层打开/关闭 + 贴边定位

    private void SetMenuOpen(bool open)
    {
        if (open == IsMenuOpen)
        {
            return;
        }

        if (open)
        {
            MenuPanel.Visibility = Visibility.Visible;
            // Visibility is set first because PlaceMenuAboveFab measures the panel, and a
            // collapsed panel has zero size.
            PlaceMenuAboveFab();
            AttachOutsideClickHook();
            return;
        }

        MenuPanel.Visibility = Visibility.Collapsed;
        StopHoverCloseTimer();
        DetachOutsideClickHook();
    }

    private void PlaceMenuAboveFab()
    {
        // 先刷新布局以取得实际尺寸
        MenuPanel.UpdateLayout();

        double btnLeft = Canvas.GetLeft(FabHost);
        double btnTop = Canvas.GetTop(FabHost);
        double menuWidth = MenuPanel.ActualWidth;
        double menuHeight = MenuPanel.ActualHeight;
        if (menuWidth <= 0 || menuHeight <= 0)
        {
            // A panel not yet laid out keeps its old position. The SizeChanged handler places it
            // once it has a size.
            return;
        }

        // 菜单右侧与球贴齐（补偿阴影留白），菜单底边位于球上方。
        double left = Math.Round(btnLeft + FabSize - menuWidth + MenuShadowPad);
        // For example, a button at 726,526 with a 200 × 150 menu gives left 726 + 44 − 200 + 20 =
        // 590 and top 526 − 150 − 10 = 366.
        double top = Math.Round(btnTop - menuHeight - MenuGapAboveFab);

        Canvas.SetLeft(MenuPanel, left);
        Canvas.SetTop(MenuPanel, top);
    }

    #endregion

    #region 悬停显示菜单

    private void FabHost_MouseEnter(object sender, MouseEventArgs e)
    {
        // 按住拖动时鼠标可能临时移出按钮，不重开菜单、也不排期关闭
        if (_pressing || _dragging)
        {
            return;
        }

        // Re-entering the button cancels a close that was scheduled when the pointer left the
        // menu.
        StopHoverCloseTimer();
        SetMenuOpen(true);
    }

    private void FabHost_MouseLeave(object sender, MouseEventArgs e)
    {
        // 拖动进行中鼠标暂时移出不应误关菜单
        if (_pressing || _dragging)
        {
            return;
        }

        // The timer's tick closes the menu only if the pointer is over neither the button nor the
        // menu at that moment.
        StartHoverCloseTimer();
    }

    private void MenuPanel_MouseEnter(object sender, MouseEventArgs e) => StopHoverCloseTimer();

    private void MenuPanel_MouseLeave(object sender, MouseEventArgs e)
    {
        // 拖动时忽略 MenuPanel 的 Mouse Leave（与 FabHost 对齐）
        if (_pressing || _dragging)
        {
            return;
        }

        StartHoverCloseTimer();
    }

    private void StartHoverCloseTimer()
    {
        if (IsMenuOpen)
        {
            _hoverCloseTimer ??= CreateHoverCloseTimer();
            // Stopping and then starting restarts the full 120 ms countdown on each leave instead
            // of keeping an earlier deadline.
            _hoverCloseTimer.Interval = TimeSpan.FromMilliseconds(HoverCloseDelayMs);
            _hoverCloseTimer.Stop();
            _hoverCloseTimer.Start();
        }
    }

    private void StopHoverCloseTimer() => _hoverCloseTimer?.Stop();

    private DispatcherTimer CreateHoverCloseTimer()
    {
        var timer = new DispatcherTimer(DispatcherPriority.Input);
        timer.Tick += (_, _) =>
        {
            // The timer is one-shot: it stops on its first tick and starts again only after a
            // later leave.
            timer.Stop();
            if (_pressing || _dragging)
            {
                return;
            }

            if (!IsMouseOverFabOrMenu())
            {
                SetMenuOpen(false);
            }
        };
        return timer;
    }

    private bool IsMouseOverFabOrMenu() => FabHost.IsMouseOver || MenuPanel.IsMouseOver;

    #endregion

    #region 拖动/点击（按下拖动，松开点击）

    private void FabButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _pressing = true;
        _dragging = false;
        _movedBeyondThreshold = false;
        // This is recorded before the menu is closed below, so the release can tell that the click
        // should leave the menu shut.
        _menuWasOpenOnPress = IsMenuOpen;

        _pressCanvasPoint = e.GetPosition(RootCanvas);
        _pressHostOrigin = new Point(Canvas.GetLeft(FabHost), Canvas.GetTop(FabHost));

        // 按住时先收起菜单，避免菜单影响布局/遮挡拖动
        if (_menuWasOpenOnPress)
        {
            SetMenuOpen(false);
        }
    }

    private void FabButton_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_pressing || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        Point current = e.GetPosition(RootCanvas);
        Vector delta = current - _pressCanvasPoint;

        if (!_movedBeyondThreshold)
        {
            // Movement under 4 px on both axes still counts as a click; a 3 px jitter never moves
            // the button.
            if (Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold)
            {
                return;
            }

            _movedBeyondThreshold = true;
            _dragging = true;
            if (!FabButton.IsMouseCaptured)
            {
                // Capture keeps move events arriving when the pointer runs ahead of the button
                // during a drag.
                FabButton.CaptureMouse();
            }

            if (IsMenuOpen)
            {
                SetMenuOpen(false);
            }
        }

        double newLeft = ClampLeft(_pressHostOrigin.X + delta.X);
        double newTop = ClampTop(_pressHostOrigin.Y + delta.Y);
        // Each move stores new ratios, so the dragged spot survives later resizes and new
        // instances.
        SetHostPosition(newLeft, newTop, remember: true);
    }

    private void FabButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // These are read before EndPress clears _pressing. _movedBeyondThreshold is only reset by
        // the next press.
        bool click = _pressing && !_movedBeyondThreshold;
        bool wasMenuOpen = _menuWasOpenOnPress;

        EndPress();

        if (!click)
        {
            return;
        }

        // 按下前菜单已打开：点击即保持收起
        if (wasMenuOpen)
        {
            // The press already closed this menu, so clicking while the menu is open toggles it to
            // closed.
            return;
        }

        SetMenuOpen(true);
    }

    /// <summary>
    /// Losing capture ends the press even without a button-up, so the press flags do not stay set.
    /// </summary>
    private void FabButton_LostMouseCapture(object sender, MouseEventArgs e) => EndPress();

    private void EndPress()
    {
        if (!_pressing)
        {
            return;
        }

        // Flags are cleared before the capture is released. ReleaseMouseCapture raises
        // LostMouseCapture, which re-enters this method and must hit the guard above.
        _pressing = false;
        _dragging = false;
        _menuWasOpenOnPress = false;

        if (FabButton.IsMouseCaptured)
        {
            FabButton.ReleaseMouseCapture();
        }
    }

    #endregion

    #region 点击菜单外收起（Popup 风格）

    private void AttachOutsideClickHook()
    {
        if (_outsideClickHooked)
        {
            return;
        }

        // With no host window, nothing is hooked and _outsideClickHooked stays false, so a later
        // open tries again.
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow is null)
        {
            return;
        }

        _hostWindow.PreviewMouseLeftButtonDown += HostWindow_PreviewMouseLeftButtonDown;
        _hostWindow.Deactivated += HostWindow_Deactivated;
        _outsideClickHooked = true;
    }

    private void DetachOutsideClickHook()
    {
        if (!_outsideClickHooked || _hostWindow is null)
        {
            // Both fields are reset even when nothing was hooked, leaving a consistent unhooked
            // state.
            _outsideClickHooked = false;
            _hostWindow = null;
            return;
        }

        _hostWindow.PreviewMouseLeftButtonDown -= HostWindow_PreviewMouseLeftButtonDown;
        _hostWindow.Deactivated -= HostWindow_Deactivated;
        _outsideClickHooked = false;
        _hostWindow = null;
    }

    private void HostWindow_Deactivated(object? sender, EventArgs e) => SetMenuOpen(false);

    private void HostWindow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsMenuOpen)
        {
            return;
        }

        // 点球/拖动与菜单内部视为内部
        if (IsDescendantOf(e.OriginalSource as DependencyObject, FabButton)
            || IsDescendantOf(e.OriginalSource as DependencyObject, FabHost))
        {
            return;
        }

        // Clicks inside the menu are left to the menu items, which close the menu themselves.
        if (IsDescendantOf(e.OriginalSource as DependencyObject, MenuPanel))
        {
            return;
        }

        SetMenuOpen(false);
    }

    private static bool IsDescendantOf(DependencyObject? source, DependencyObject ancestor)
    {
        while (source is not null)
        {
            if (ReferenceEquals(source, ancestor))
            {
                return true;
            }

            // The loop falls back to the logical parent for elements outside the visual tree, such
            // as text content, so clicks on them still resolve to their container.
            source = VisualTreeHelper.GetParent(source) ?? LogicalTreeHelper.GetParent(source);
        }

        return false;
    }

    #endregion

    #region 菜单项（ViewModel Command）

    private void GenerateItem_Click(object sender, RoutedEventArgs e)
    {
        Base.Log.NLogHelper.LogInfo(
            Base.Log.LogModuleType.PlayListEditWindow,
            $"【AiEntryFab】Generate click → OnAiEditAction menuOpenWas={IsMenuOpen} vmNull={Vm is null}");
        // Unlike the other two items, this one calls the view model directly without a CanExecute
        // check.
        SetMenuOpen(false);
        Vm?.OnAiEditAction();
    }

    private void BeautifyItem_Click(object sender, RoutedEventArgs e)
    {
        SetMenuOpen(false);
        // The command runs only when CanExecute allows it; otherwise the click just closes the
        // menu.
        if (Vm?.AiBeautifyEntryCommand.CanExecute(null) == true)
        {
            Vm.AiBeautifyEntryCommand.Execute(null);
        }
    }

    private void ResizeItem_Click(object sender, RoutedEventArgs e)
    {
        SetMenuOpen(false);
        if (Vm?.AiResizeCapsuleCommand.CanExecute(null) == true)
        {
            Vm.AiResizeCapsuleCommand.Execute(null);
        }
    }

    #endregion
}
