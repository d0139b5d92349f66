/*
 * Edit page code-behind that binds the process-wide PlayListEditViewModel and fills in its hooks.
 * The hooks cover canvas refresh, page screenshots, media import, confirmations, and opening,
 * saving and discarding the shared AI beautify HTML editor. Canvas interaction uses thumbs:
 * dragging or resizing only rewrites the container's layout strings. On release the page builds
 * drag and rect events and sends them through OnPreviewEvent, the same entry that routes preview
 * callbacks by name to the view model. The view model and HTML editor are static, so every page
 * instance shares them, and hooks set by a later instance replace those of an earlier one.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.AiCommon;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.ViewModel;
using Brireria.UI.Program.ViewModel.BottomTab;
using Newtonsoft.Json;

namespace Brireria.UI.Program.View;

/// <summary>
/// 节目编辑页（ProgramPageViewModel.PagePath 指向本页）：工具栏、布局、画布、页面条与文字编辑。
/// 编辑页的视图模型全局一份（GetOrCreateShellViewModel）；本页把视图模型调用的钩子接上，
/// 画布上的点选、移动、缩放与素材拖入按预览回调（OnPreviewEvent）转给视图模型。
/// </summary>
public partial class PlayListEdit : Page
{
    /// <summary>
    /// Static so the view model outlives any single page; GetOrCreateShellViewModel creates it and
    /// ShellViewModel only reads it.
    /// </summary>
    private static PlayListEditViewModel _shellViewModel;
    // 渲染器里的美化编辑器（HTML），随全局一份的视图模型
    private static readonly AiBeautifyHtmlEditorHost HtmlEditor = new AiBeautifyHtmlEditorHost();
    /// <summary>
    /// Layout captured when a thumb drag starts; it is sent as the Pressed layout of the drag event
    /// on completion.
    /// </summary>
    private WidgetLayout _pressedLayout;
    /// <summary>
    /// One media list view model per page, shared by the media tab, the import button and
    /// ImportFileAction, so every import refreshes the same list.
    /// </summary>
    private readonly MediaListControlViewModel _mediaListViewModel = new MediaListControlViewModel();

    /// <summary>
    /// 编辑页的视图模型，首次取用时创建
    /// </summary>
    public static PlayListEditViewModel GetOrCreateShellViewModel() => _shellViewModel ??= new PlayListEditViewModel();

    /// <summary>
    /// 编辑页的视图模型，未创建时为 null
    /// </summary>
    public static PlayListEditViewModel ShellViewModel => _shellViewModel;

    public PlayListEdit()
    {
        InitializeComponent();
        var vm = GetOrCreateShellViewModel();
        DataContext = vm;
        // AttachViewSurface gets an empty first callback, RefreshCanvas, and the modal
        // confirmation service defined at the end of this class.
        vm.AttachViewSurface((_, _) => { }, RefreshCanvas, new DialogConfirmationService());
        // Receives a file path and writes a JPEG of the canvas there.
        vm.ScenePageScreenShotAction = SaveCanvasShot;
        // Several view-model events only refresh the canvas and ignore their arguments.
        vm.InitQtAction = RefreshCanvas;
        vm.OnWidgetChangedCallback = _ => RefreshCanvas();
        vm.PopupPublishAction = RefreshCanvas;
        // 新窗口放进素材或组件后选中它（同点选），属性面板随之打开
        vm.MediaAddedToScreenAction = () =>
        {
            RefreshCanvas();
            if (vm.ContainerSelected != null)
                SelectContainer(vm.ContainerSelected);
        };
        vm.OnInitPreviewAction = _ => RefreshCanvas();
        vm.NoSupportMediaFileAction = () =>
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("CloudServer_AddFail"), ResultType.Warn);
        MediaList.DataContext = _mediaListViewModel;
        WidgetTab.DataContext = new WidgetListControlViewModel();
        // The template list uses the edit view model as its canvas host.
        TemplateList.DataContext = new TemplateListControlViewModel { CanvasHost = vm };
        // 导入素材库：AI 生成的图片/视频先入库再放上画布
        vm.ImportFileAction = async path =>
        {
            // Import runs on a worker thread; only the first imported media is returned, and null
            // when the import yields nothing.
            var media = await Task.Run(() => MediaListControlViewModel.ImportFiles(new[] { path }).FirstOrDefault());
            _mediaListViewModel.OnRefreshList();
            return media;
        };
        // The overlay view is created on the first request only; later requests keep the existing
        // content and its DataContext.
        vm.AiOverlayMountRequested = () => AiOverlayHost.Content ??= new AiCommonOverlayView { DataContext = vm.AiOverlayState };
        // AI 美化结果：美化完成时（编辑器正显示该页）及切到美化完成的页时在美化编辑器里打开该页；写回时截成页图存入；丢弃时关掉
        vm.AiBeautifyReadyAsync = (ready, _) => Dispatcher.InvokeAsync(() =>
        {
            // The editor opens only when the ready result matches the program and page now shown;
            // other pages wait until they are activated.
            if (ready.PlayListUuid == vm.PlayListModel?.Uuid && ready.PageUuid == vm.SelectedSceneListItem?.Uuid.ToString())
                OpenHtmlEditor(vm, ready.PlayListUuid, ready.PageUuid);
        }).Task;
        vm.AiBeautifyPageActivatedAsync = (page, _) =>
        {
            // A missing query service or page counts as not ready and closes the editor.
            if (AiBeautifyServices.PageQuery?.GetPage(vm.PlayListModel.Uuid, page.Uuid.ToString())?.BeautifyStatus == BeautifyStatus.Ready)
                OpenHtmlEditor(vm, vm.PlayListModel.Uuid, page.Uuid.ToString());
            else
                CloseHtmlEditor(vm);
            return Task.CompletedTask;
        };
        // Persist runs on a worker thread; the caller's token also cancels the task if it has not
        // yet started.
        vm.PersistHtmlEditorAsync = (_, ct) => Task.Run(() => HtmlEditor.Persist(ct), ct);
        vm.IsHtmlEditorDirtyFunc = () => HtmlEditor.IsDirty;
        vm.DiscardHtmlEditorAsync = _ =>
        {
            // Discarding closes the editor and always reports success.
            CloseHtmlEditor(vm);
            return Task.FromResult(true);
        };
        // The control lives on the shared view model, so a page created later hosts the same
        // control instance.
        vm.TextEdit ??= new TextEditControl();
        TextEditHost.Content = vm.TextEdit;
    }

    private PlayListEditViewModel ViewModel => (PlayListEditViewModel)DataContext;

    private static void OpenHtmlEditor(PlayListEditViewModel vm, string playListUuid, string pageUuid)
    {
        // The editor opens at the program's width and height cast to int, which drops any
        // fraction, and the panel switches to beautify mode.
        HtmlEditor.Open(playListUuid, pageUuid, (int)vm.PlayListModel.Width, (int)vm.PlayListModel.Height);
        vm.SetAiBeautifyEditorPanelMode(true);
    }

    private static void CloseHtmlEditor(PlayListEditViewModel vm)
    {
        HtmlEditor.Close();
        vm.SetAiBeautifyEditorPanelMode(false);
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => ViewModel.OnLoaded();

    private void OnUnloaded(object sender, RoutedEventArgs e) => ViewModel.OnUnLoad();

    /// <summary>
    /// 预览的回调（事件名 + JSON），转给视图模型：select、rect、drag、duration、addWidget、addWidgetBatch
    /// </summary>
    public void OnPreviewEvent(string name, string json)
    {
        // Each callback is logged with its raw JSON at debug level before it is routed.
        NLogHelper.LogDebug(LogModuleType.Canvas, $"OnPreviewEvent {name} {json}");
        // Unknown event names are ignored.
        switch (name)
        {
            case "select":
                // A select payload carries containerId and widgetId; a missing key gives null for
                // that id.
                var select = Newtonsoft.Json.Linq.JObject.Parse(json);
                ViewModel.OnSelectWidget((string)select["containerId"], (string)select["widgetId"]);
                break;
            case "rect":
                // The other events deserialize straight into typed results; addWidgetBatch expects
                // a JSON array.
                ViewModel.OnWidgetRectChanged(JsonConvert.DeserializeObject<PreviewWidgetRect>(json));
                break;
            case "drag":
                ViewModel.OnDragInfoChanged(JsonConvert.DeserializeObject<DragInfoChangedResult>(json));
                break;
            case "duration":
                ViewModel.OnWidgetDurationCallback(JsonConvert.DeserializeObject<DurationCallbackData>(json));
                break;
            case "addWidget":
                ViewModel.OnAddWidgetToArea(JsonConvert.DeserializeObject<AddWidgetResult>(json));
                break;
            case "addWidgetBatch":
                ViewModel.OnAddWidgetBatchToArea(JsonConvert.DeserializeObject<List<AddWidgetResult>>(json));
                break;
        }
    }

    /// <summary>
    /// 画布随当前页重画
    /// </summary>
    private void RefreshCanvas() => Dispatcher.BeginInvoke(() => ContainerItems.Items.Refresh());

    /// <summary>
    /// Layout values are strings, and any that fail to parse become 0, so a bad value puts the
    /// container at the origin or gives it zero size.
    /// </summary>
    private static WidgetLayout LayoutOf(WidgetContainerData container) => new()
    {
        X = double.TryParse(container.Layout.x, out var x) ? x : 0,
        Y = double.TryParse(container.Layout.y, out var y) ? y : 0,
        Width = double.TryParse(container.Layout.width, out var w) ? w : 0,
        Height = double.TryParse(container.Layout.height, out var h) ? h : 0,
    };

    /// <summary>
    /// 点选窗口：选中其第一个组件（空窗口时只选窗口）
    /// </summary>
    private void OnContainerMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        SelectContainer((WidgetContainerData)((FrameworkElement)sender).DataContext);

    /// <summary>
    /// Builds the same JSON a preview select callback carries, so clicks and preview selections
    /// follow one path in the view model.
    /// </summary>
    private void SelectContainer(WidgetContainerData container)
    {
        OnPreviewEvent("select", JsonConvert.SerializeObject(new
        {
            containerId = container.Uuid.ToString(),
            widgetId = container.Contents?.Widgets?.FirstOrDefault()?.Uuid.ToString() ?? "",
        }));
    }

    /// <summary>
    /// The starting layout is saved so the drag event can report where the container began.
    /// </summary>
    private void OnContainerDragStarted(object sender, DragStartedEventArgs e) =>
        _pressedLayout = LayoutOf((WidgetContainerData)((FrameworkElement)sender).DataContext);

    /// <summary>
    /// 拖动中只移动画面；松开时再交给视图模型
    /// </summary>
    private void OnContainerDragDelta(object sender, DragDeltaEventArgs e)
    {
        var thumb = (Thumb)sender;
        var container = (WidgetContainerData)thumb.DataContext;
        var layout = LayoutOf(container);
        // A thumb tagged "Resize" changes the size; any other thumb moves the container.
        if ("Resize".Equals(thumb.Tag))
        {
            // Sizes stay at least 16 and are stored as whole-number strings: a width of 20 with a
            // horizontal change of -10 becomes "16".
            container.Layout.width = Math.Max(16, layout.Width + e.HorizontalChange).ToString("0");
            container.Layout.height = Math.Max(16, layout.Height + e.VerticalChange).ToString("0");
        }
        else
        {
            // Moves have no clamp, so x and y can go negative or beyond the canvas.
            container.Layout.x = (layout.X + e.HorizontalChange).ToString("0");
            container.Layout.y = (layout.Y + e.VerticalChange).ToString("0");
        }
        ContainerItems.Items.Refresh();
    }

    private void OnContainerDragCompleted(object sender, DragCompletedEventArgs e)
    {
        var container = (WidgetContainerData)((FrameworkElement)sender).DataContext;
        // The released layout is read back from the strings the deltas wrote. It is sent first as
        // a drag event holding both layouts, then as a rect event flagged isDrag.
        var released = LayoutOf(container);
        var id = container.Uuid.ToString();
        OnPreviewEvent("drag", JsonConvert.SerializeObject(new DragInfoChangedResult { Id = id, Pressed = _pressedLayout, Released = released }));
        OnPreviewEvent("rect", JsonConvert.SerializeObject(new PreviewWidgetRect
        {
            id = id, x = (float)released.X, y = (float)released.Y, width = (float)released.Width, height = (float)released.Height, isDrag = true,
        }));
    }

    /// <summary>
    /// 选文件导入素材库
    /// </summary>
    private void OnImportMediaClick(object sender, RoutedEventArgs e)
    {
        // A cancelled picker imports nothing; the chosen files are imported on the UI thread
        // before the list refreshes.
        var dlg = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog { Multiselect = true };
        if (dlg.ShowDialog() != Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
            return;
        MediaListControlViewModel.ImportFiles(dlg.FileNames);
        _mediaListViewModel.OnRefreshList();
    }

    /// <summary>
    /// 删除组件、拆分组件：命令执行前（Click 先于 Command）把选中组件的列表项交给命令
    /// </summary>
    private void OnWidgetCommandClick(object sender, RoutedEventArgs e) =>
        ((Button)sender).CommandParameter = WidgetList.ItemContainerGenerator.ContainerFromItem(WidgetList.SelectedItem);

    /// <summary>
    /// 底部页签切换（不含页签内列表的选择变化）交给 TabSelectionChangedCommand；
    /// TabControl 在本事件之后才更新 SelectedContent，故稍后再交
    /// </summary>
    private void OnBottomTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Bubbled SelectionChanged events from lists inside the tabs carry those lists as
        // OriginalSource, so only the tab control's own changes pass.
        if (ReferenceEquals(e.OriginalSource, sender))
            Dispatcher.BeginInvoke(() => ViewModel.TabSelectionChangedCommand.Execute(sender));
    }

    private void OnTextEditCloseClick(object sender, RoutedEventArgs e) => ViewModel.SetExitTextAction();

    private void OnPageNameLostFocus(object sender, RoutedEventArgs e) => ViewModel.LostFocusCommand.Execute(sender);

    /// <summary>
    /// The command argument is a comma-separated string that ends with the custom layout's name,
    /// e.g. "false,0,Grid A".
    /// </summary>
    private void OnCustomLayoutClick(object sender, RoutedEventArgs e) =>
        ViewModel.AddMediaToEditArea.Execute("false,0," + ((LayoutBorderModel)((FrameworkElement)sender).DataContext).Name);

    /// <summary>
    /// Custom layouts are removed by name.
    /// </summary>
    private void OnCustomLayoutDelete(object sender, RoutedEventArgs e) =>
        ViewModel.DeleteFromLayoutBorders(((LayoutBorderModel)((FrameworkElement)sender).DataContext).Name);

    /// <summary>
    /// 当前页的缩略图：画布存为 JPEG
    /// </summary>
    private void SaveCanvasShot(string path)
    {
        // The work is queued on the dispatcher, so the file may not exist yet when this method
        // returns.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Sizes are truncated to int and kept at least 1, so an unmeasured canvas still
                // gives a valid bitmap.
                var width = (int)Math.Max(1, CanvasBorder.ActualWidth);
                var height = (int)Math.Max(1, CanvasBorder.ActualHeight);
                // At 96 DPI, one device-independent unit maps to one pixel.
                var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(CanvasBorder);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // File.Create overwrites any existing thumbnail at this path.
                using var stream = File.Create(path);
                encoder.Save(stream);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                NLogHelper.LogError(LogModuleType.Canvas, "SaveCanvasShot failed " + path, ex);
            }
        });
    }

    /// <summary>
    /// 编辑页的确认框：DialogWindow，标题与内容为资源键
    /// </summary>
    private sealed class DialogConfirmationService : IConfirmationDialogService
    {
        public bool Confirm(string titleKey, string contentKey)
        {
            // Only ConfirmCallback, run during the modal ShowDialog, sets this to true. If the
            // DataContext is not a DialogBoxViewModel, no dialog appears and the answer is false.
            var confirmed = false;
            var dialogWindow = new DialogWindow(true);
            if (dialogWindow.DataContext is DialogBoxViewModel dialogBoxViewModel)
            {
                dialogBoxViewModel.SetDialogType(DialogType.Confirm, ResourceDictionaryManager.GetResource(contentKey));
                dialogBoxViewModel.Title = ResourceDictionaryManager.GetResource(titleKey);
                dialogBoxViewModel.ConfirmCallback = () => confirmed = true;
                dialogWindow.ShowDialog();
            }
            return confirmed;
        }
    }
}
