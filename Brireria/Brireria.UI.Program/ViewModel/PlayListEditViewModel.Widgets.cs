/*
 * Implements the playlist editor's publish and save commands, and splitting, deleting and
 * repositioning widgets on the canvas. Batch publish and save first make sure the HTML editor has
 * persisted. Batch publish then refuses a playlist whose tables are over the limit, takes a
 * screenshot, and opens a modal publish window. Splitting a widget builds a new container, moves
 * the widget into it, and then deletes it from the old container while `_keepWidgetMediaOnDelete`
 * keeps its media and conversion. Deleting the last widget of a container also deletes the
 * container; otherwise the data is saved. Rectangle reports from previews are queued on the UI
 * dispatcher and copied into the matching layout.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.View;
using Brireria.UI.Program.ViewModel.RightProperty;
using Brireria.UI.Program.ViewModel.RightProperty.Text;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : Brireria.UI.Common.ViewModel.UiDeviceSelectedViewModel, Interfaces.IPlayListCanvasHost, Brireria.UI.Program.Interfaces.IAiOverlayHost, Brireria.UI.Program.AiBeautify.Editor.IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// Being async void, this handler catches and logs every exception itself, so nothing
        /// reaches the code that runs the command.
        /// </summary>
        private async void OnBatchPublishCommand(object obj)
        {
            try
            {
                if (SelectedTreeItemModel == null)
                {
                    return;
                }

                var deviceModel = SelectedTreeItemModel?.DeviceModel;
                if (deviceModel == null || PlayListModel == null)
                {
                    return;
                }

                // Publishing stops if the HTML editor cannot persist. ConfigureAwait(true) keeps
                // the rest on the UI thread, which the window creation and bound properties below
                // need.
                if (!await EnsureHtmlEditorPersistedAsync(
                        Brireria.UI.Program.AiBeautify.Editor.HtmlEditorPersistReason.Publish,
                        CancellationToken.None).ConfigureAwait(true))
                {
                    return;
                }
                ClearRelatedProgramsAction?.Invoke();
                TopSelectedRelatedProgramAction?.Invoke(PlayListModel.Uuid);
                // A playlist with an over-limit table is stopped before any screenshot or window.
                // The playlist uuid and name are logged for the warning.
                if (Brireria.Core.Program.ProgramCheck.ProgramCheckManager.HasTableOverLimit(PlayListModel))
                {
                    NLogHelper.LogWarn(LogModuleType.Program, "[TableOverLimit] 批量发布被拦截：节目含超限表格 playlist=" + PlayListModel.Uuid + " name=" + PlayListModel.Name);
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Program_TableSizeExceeded"),
                        ResultType.Error,
                        3);
                    return;
                }

                // The screenshot is awaited first, so the publish window opens only after it
                // completes.
                await OnScreenShot();

                Window window = new BatchPublishWindow(deviceModel, PlayListModel);
                window.Owner = System.Windows.Application.Current.MainWindow;
                // Closed fires however the dialog ends, so PopupPublishAction runs after a cancel
                // as well as after a publish.
                window.Closed += batchPublishWindow_Close;
                // Only a true dialog result counts as a publish. AI marks are then updated, the
                // publish error flag is reset, and both publish buttons are disabled.
                if (window.ShowDialog() == true)
                {
                    AiResize.OnPublished();
                    Brireria.UI.Program.AiBeautify.AiBeautifyMarkHelper.TryMarkAllAfterSaveOrPublish(PlayListModel.Uuid);
                    RefreshAiCapsuleMode();
                    IsExsitPublishError = false;
                    IsPublishButtonEnabled = false;
                    IsBatchPublishButtonEnabled = false;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "HTML 编辑器批量发布门禁异常", ex);
            }
        }

        private void batchPublishWindow_Close(object sender, EventArgs e)
        {
            if (PopupPublishAction != null)
                PopupPublishAction.Invoke();
        }

        public ICommand DeleteWidgetCommand { get; set; }
        public ICommand DivideWidgetCommand { get; set; }

        // Set while a widget moves to another container, so its media and conversion are kept.
        private bool _keepWidgetMediaOnDelete;

        private void BindingCommand()
        {
            // The add-media command's CanExecute always returns true.
            AddMediaToEditArea = new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(obj => OnAddMediaToEditArea(obj), arg =>
            {
                return true;
            });

            BorderDrawCommand = new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnBorderDraw);
            DeleteWidgetCommand = new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(DeleteWidget);
            DivideWidgetCommand = new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(DivideWidget);
        }



        /// <summary>
        /// Moves the widget in the given list item out of the selected container into a new
        /// container of its own. This needs a selected container with at least two widgets, and a
        /// page with fewer than 20 containers.
        /// </summary>
        private void DivideWidget(object obj)
        {
            if (containerSelected == null || containerSelected.Contents.Widgets.Count <= 1)
            {
                return;
            }

           

            if (_selectedSceneListItem?.Page.WidgetContainers.Count >= 20)
            {
                // The limit of 20 is put into the localized message as its format argument.
                ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("Program_MaxWindowCount"), 20), ResultType.Warning);
                return;
            }

            // The new container covers half of each screen dimension, starting at the top-left
            // corner.
            Layout layout = new Layout
            {
                x = "0",
                y = "0",
                width = (playListModel.Width / 2).ToString(),
                height = (playListModel.Height / 2).ToString(),
                screenHeight = playListModel.Height,
                screenWidth = playListModel.Width
            };
            // When the source container sits at the origin, the new one is shifted to (12,12) so
            // the two do not share the same top-left corner.
            if (ContainerSelected.Layout.xNum == 0 && ContainerSelected.Layout.yNum == 0)
            {
                layout = new Layout
                {
                    x = "12",
                    y = "12",
                    width = (playListModel.Width / 2).ToString(),
                    height = (playListModel.Height / 2).ToString(),
                    screenHeight = playListModel.Height,
                    screenWidth = playListModel.Width
                };
            }

            // The new container is placed one above the highest ZOrder on the page (for example, a
            // maximum of 3 gives 4), so it draws on top.
            WidgetContainerData widgetContainerData = new WidgetContainerData
            {
                Uuid = System.Guid.NewGuid(),
                ZOrder = _selectedSceneListItem.Page.WidgetContainers.Max(r => r.ZOrder) + 1,
                Layout = layout
            };

            // The list item is checked only after the layout is built, but nothing is added to the
            // page until it passes.
            ListViewItem listViewItem = obj as ListViewItem;
            if (listViewItem == null)
            {
                return;
            }

            WidgetData widgetData = listViewItem.DataContext as WidgetData;
            if (widgetData == null)
            {
                return;
            }

            // The widget joins the new container before it leaves the old one. Its ZOrder is reset
            // to 1 because it is now the only widget there.
            widgetContainerData.Contents.Widgets.Add(widgetData);
            widgetData.ZOrder = 1;

            _selectedSceneListItem.Page.WidgetContainers.Add(widgetContainerData);

            // With the flag set, DeleteWidget takes the widget out of the old container without
            // cancelling its office or PDF conversion or deleting its table media. The finally
            // block clears the flag even if deletion throws, so later deletes clean up normally.
            _keepWidgetMediaOnDelete = true;
            try
            {
                DeleteWidget(obj);
            }
            finally
            {
                _keepWidgetMediaOnDelete = false;
            }

            // With isSelect false the new container starts previewing. The moved widget's existing
            // preview is re-initialised rather than recreated.
            AddWidgetContainerPreview(widgetContainerData, false);

            ContainerSelected = widgetContainerData;

            UpdateContainerSelectedScreenSize();
        }

        /// <summary>
        /// Registers a container preview under the container's uuid and builds or re-initialises a
        /// preview for each of its widgets. The preview is then either selected or started, made
        /// interactive, and given the data's ZOrder.
        /// </summary>
        private ContainerPreview AddWidgetContainerPreview(WidgetContainerData wcData, bool isSelect = false, bool isCreate = true, bool bindLayoutCallback = true)
        {
            if (bindLayoutCallback && wcData.Layout != null)
            {
                // The layout callback sends layout changes to RaiseDragHelperAndSelectImage.
                // Callers pass bindLayoutCallback false to leave the existing callback in place.
                wcData.Layout.CallBack = RaiseDragHelperAndSelectImage;
            }

            ContainerPreview containerPreview = new ContainerPreview(wcData, isCreate);
            PreviewManager.Instance.AddContainerPreview(wcData.Uuid.ToString(), containerPreview);

            for (int i = 0; i < wcData.Contents.Widgets.Count; i++)
            {
                var wgData = wcData.Contents.Widgets[i];
                var wgPreview = PreviewManager.Instance.GetWidgetPreview(wgData.Uuid.ToString());
                if (wgPreview == null)
                {
                    AddWidgetPreview(containerPreview.GetId(), wgData, false);
                }
                else
                {
                    wgPreview.InitWidget();
                }
            }

            if (isSelect)
            {
                containerPreview.SetWidgetSelect(true);
            }
            else
            {
                containerPreview.StartPreview();
            }

            //设置容器，组件的交互属性
            containerPreview.SetWidgetContainerEnable(true);
            containerPreview.SetWidgetZ(wcData.ZOrder);

            return containerPreview;
        }

        //组件属性设置中的文字点击编辑事件
        public void SetTextAction(WidgetPropertyBaseViewModel widget)
        {
            // Only text property view models get an edit hook, wired to the overload that takes
            // TextPropertyBaseViewModel. Other widget view models are ignored.
            if (widget is TextPropertyBaseViewModel text)
            {
                text.EditTextAction = SetTextAction;
            }
        }

        /// <summary>
        /// 右侧文字属性编辑：纯滚动/纯文本编辑仅抑制画布编辑框消隐，不切 WidgetEditMode，不触发保存。
        /// </summary>
        public void SetTextAction(TextPropertyBaseViewModel text)
        {
            // IsShowTextEdit is set even when TextEdit is null, in which case nothing else
            // happens.
            IsShowTextEdit = true;
            if (TextEdit == null)
            {
                return;
            }

            // The suppress hold is taken before the editor is re-initialised. If any step throws,
            // the hold is released and the exception rethrown. On success the hold stays until a
            // debounced save releases it.
            BeginTextEditAiResizeSuppress();
            try
            {
                TextEdit.ExitWidget();
                TextEdit.InitTextEditControl(text, text.TextInfo, text.SelectWidget?.singleLine ?? false, IsJT, Brushes.Black, text.OnConfirm());
                // Typing takes the hold again (a no-op while it is held) and each debounced save
                // releases it, so the hold spans one burst of edits.
                TextEdit.AiResizeSuppressOnTextActivity = OnTextEditActivityForAiResizeSuppress;
                TextEdit.AiResizeSuppressAfterDebounceSave = OnTextEditDebounceSavedForAiResizeSuppress;

                TextEdit.VerticalAliment = text.VerticalAliment;
                TextEdit.VerticalAlimentAction = text.VerAction;

                TextEdit.HorizontalAliment = text.HorizontalAliment;
                TextEdit.HorizontalAlimentAction = text.HorAction;
            }
            catch
            {
                ReleaseTextEditAiResizeSuppress();
                throw;
            }
        }

        /// <summary>
        /// The held flag keeps Begin and End balanced: AiResize gets at most one begin per end from
        /// here, however many activity events arrive.
        /// </summary>
        private void BeginTextEditAiResizeSuppress()
        {
            if (_textEditAiResizeSuppressHeld)
            {
                return;
            }

            AiResize.BeginSuppressCanvasEditHide();
            _textEditAiResizeSuppressHeld = true;
        }

        private void ReleaseTextEditAiResizeSuppress()
        {
            if (!_textEditAiResizeSuppressHeld)
            {
                return;
            }

            // The flag is cleared before End is called, so even if End throws, a later Begin takes
            // a fresh hold.
            _textEditAiResizeSuppressHeld = false;
            AiResize.EndSuppressCanvasEditHide();
        }

        private void OnTextEditActivityForAiResizeSuppress()
        {
            BeginTextEditAiResizeSuppress();
        }

        private void OnTextEditDebounceSavedForAiResizeSuppress()
        {
            ReleaseTextEditAiResizeSuppress();
        }

        public void SetExitTextAction()
        {
            HideTextEdit();
        }

        /// <summary>
        /// Removes the list item's widget from the selected container in the selected scene. It
        /// then selects the first remaining widget, if the container still has any, and runs the
        /// real-time program check.
        /// </summary>
        public void DeleteWidget(object obj)
        {
            ListViewItem listViewItem = obj as ListViewItem;
            if (listViewItem == null)
            {
                return;
            }

            WidgetData widgetData = listViewItem.DataContext as WidgetData;
            if (widgetData == null)
            {
                return;
            }

            DeleteWidgetById(widgetData.Uuid.ToString(), ContainerSelected, SelectedSceneListItem);

            if (ContainerSelected != null && ContainerSelected.Contents.Widgets.Count > 0)
            {
                SelectedWidgetItem = ContainerSelected.Contents.Widgets[0];
            }

            ProgramRealTimeCheck();
        }

        /// <summary>
        /// 根据组件ID删除组件
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="widgetContainer"></param>
        /// <param name="sceneData">明确宿主场景（图层栏删整张图层时用）；为 null 则回退到当前选中场景</param>
        private void DeleteWidgetById(string uuid, WidgetContainerData widgetContainer, SceneData sceneData = null)
        {
            // The steps run in a fixed order: cancel any conversion, dispose the preview, remove
            // the data, then delete the emptied container or save.
            if (string.IsNullOrEmpty(uuid))
            {
                return;
            }

            if (widgetContainer == null)
            {
                return;
            }

            // Unless the widget is moving to another container, a pending office or PDF
            // conversion for it is cancelled before its preview and data are removed.
            if (!_keepWidgetMediaOnDelete && Guid.TryParse(uuid, out var officeWidgetGuid))
            {
                // A uuid that does not parse as a GUID skips the conversion cleanup.
                OfficeToImageGroupHelper.CancelPdfConversion(officeWidgetGuid);
                OfficeToImageGroupHelper.ClearOfficeConversionGeneration(officeWidgetGuid);
            }

            PreviewManager.Instance.DisposeWidgetPreview(uuid, widgetContainer.Uuid.ToString());

            var widgetItem = widgetContainer.Contents.Widgets.FirstOrDefault(r => r.Uuid.ToString() == uuid);
            if (widgetItem != null)
            {
                if (SelectedWidgetItem?.Uuid == widgetItem.Uuid)
                {
                    // The text editor is hidden when the widget being deleted is the selected one.
                    HideTextEdit();
                }

                if (!_keepWidgetMediaOnDelete)
                {
                    DeleteTableMedia(widgetItem);
                }
                widgetContainer.Contents?.Widgets?.Remove(widgetItem);
            }

            // Saving happens even when no widget matched the uuid, because this check runs whether
            // or not anything was removed.
            if (widgetContainer.Contents?.Widgets == null || widgetContainer.Contents.Widgets.Count == 0)
            {
                // An explicitly given scene wins over the selected one. If neither exists, the
                // empty container stays and the data is only saved.
                var sceneForDelete = sceneData ?? SelectedSceneListItem;
                if (sceneForDelete != null)
                {
                    DeleteWidgetContainerById(widgetContainer.Uuid.ToString(), sceneForDelete);
                }
                else
                {
                    SaveData();
                    AiResize.OnCanvasEdited();
                }
            }
            else
            {
                SaveData();
                AiResize.OnCanvasEdited();
            }
        }

        /// <summary>
        /// Finds the scene and container by their uuid strings in PlayListModel and returns
        /// silently on any empty or unmatched id. The found scene is passed on, so an emptied
        /// container is deleted from that scene and not from the selected one.
        /// </summary>
        private void DeleteAllPlaylistWidgetById(string sceneUuid, string widgetContainerUuid, string widgetUuid)
        {
            if (string.IsNullOrEmpty(sceneUuid) || string.IsNullOrEmpty(widgetContainerUuid) || string.IsNullOrEmpty(widgetUuid))
            {
                return;
            }

            var sceneData = PlayListModel?.SceneItems.FirstOrDefault(x => x.Uuid.ToString() == sceneUuid);
            if (sceneData?.Page == null)
            {
                return;
            }

            var widgetContainer = sceneData.Page.WidgetContainers.FirstOrDefault(x => x.Uuid.ToString() == widgetContainerUuid);
            if (widgetContainer == null)
            {
                return;
            }

            DeleteWidgetById(widgetUuid, widgetContainer, sceneData);
        }

        /// <summary>
        /// A report with isDrag false while IsDruging is true ends a drag: it is applied, the
        /// height change is propagated, and the data is saved. During a drag, IsUpdating drops
        /// rectangles while one update is still queued, and nothing is saved. Non-drag reports
        /// while not dragging are ignored.
        /// </summary>
        public void OnWidgetRectChanged(PreviewWidgetRect rect)
        {
            if (IsDruging && !rect.isDrag)
            {
                NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"OnWidgetRectChanged:[id]{rect.id} [x]{rect.x} [y]{rect.y} [height]{rect.height} [width]{rect.width}");
                // IsDruging stays true until the queued work clears it, after the layout is
                // applied.
                IsDruging = true;

                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    OnWidgetRectChangeImpl(rect);
                    // Height is passed on only when heightNum differs from the last recorded
                    // _conHeight. For example, going from 300 to 320 calls the handler once with
                    // 320.
                    if (_conHeight != rect.heightNum)
                    {
                        OnContainerLayoutHeightPropertyChanged((int)rect.height);
                        _conHeight = rect.heightNum;
                    }

                    IsDruging = false;

                    SaveData(true);
                });
            }
            else if (rect.isDrag)
            {
                IsDruging = rect.isDrag;
                if (IsUpdating)
                {
                    return;
                }
                IsUpdating = true;

                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    OnWidgetRectChangeImpl(rect);
                    IsUpdating = false;
                });
            }
        }

        /// <summary>
        /// Container previews and widget previews both expose ContainerLayout. An unknown id or any
        /// other preview type changes nothing.
        /// </summary>
        private void OnWidgetRectChangeImpl(PreviewWidgetRect rect)
        {
            string widgetId = rect.id;
            MediaWidgetBase widgetPreview = PreviewManager.Instance.GetWidgetPreviewById(widgetId);
            if (widgetPreview != null)
            {
                if (widgetPreview is ContainerPreview containerPreview)
                {
                    UpdateWidgetLayout(rect, containerPreview.ContainerLayout);
                }
                else if (widgetPreview is WidgetPreviewBase widgetPreviewBase)
                {
                    UpdateWidgetLayout(rect, widgetPreviewBase.ContainerLayout);
                }
            }
        }

        /// <summary>
        /// The screen size is refreshed first. Each field is rewritten only when its integer part
        /// differs, so 100.4 against 100.7 (both 100 after the cast) leaves the string unchanged.
        /// </summary>
        private void UpdateWidgetLayout(PreviewWidgetRect rect, Layout widgetLayout)
        {
            widgetLayout.screenHeight = playListModel.Height;
            widgetLayout.screenWidth = playListModel.Width;

            if ((int)widgetLayout.xNum != (int)rect.xNum)
            {
                widgetLayout.x = rect.x.ToString();
            }

            if ((int)widgetLayout.yNum != (int)rect.yNum)
            {
                widgetLayout.y = rect.y.ToString();
            }

            if ((int)widgetLayout.widthNum != (int)rect.widthNum)
            {
                widgetLayout.width = rect.width.ToString();
            }

            if ((int)widgetLayout.heightNum != (int)rect.heightNum)
            {
                widgetLayout.height = rect.height.ToString();
            }
        }

        public ICommand SaveProgramCommand
        {
            // Each read of the property returns a new command instance.
            get { return new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnSaveProgram); }
        }

        /// <summary>
        /// Saves only after the HTML editor persists, then updates AI marks and tracks the update.
        /// If anything throws, the error is logged and no success message is shown.
        /// </summary>
        private async void OnSaveProgram(object obj)
        {
            try
            {
                NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.AiBeautify, $"【AiBeautify】OnSaveProgram begin pl={playListModel?.Uuid} dirty={IsHtmlEditorDirtyFunc?.Invoke()}");
                if (!await EnsureHtmlEditorPersistedAsync(
                        Brireria.UI.Program.AiBeautify.Editor.HtmlEditorPersistReason.Save,
                        CancellationToken.None).ConfigureAwait(true))
                {
                    return;
                }
                ForceSaveData();

                if (playListModel != null)
                {
                    Brireria.UI.Program.AiBeautify.AiBeautifyMarkHelper.TryMarkAllAfterSaveOrPublish(playListModel.Uuid);
                    RefreshAiCapsuleMode();
                    TrackProgramManagement(ProgramManagementOperationType.UpdateProgram, playListModel.Name, true, "");
                }
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_SaveSuccess"), ResultType.Success);
                Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.AiBeautify, "【AiBeautify】OnSaveProgram end ok");
            }
            catch (Exception e)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, "HTML 编辑器保存节目门禁异常", e);
            }
        }

        private void ForceSaveData(bool checkCurrentPage = true, bool recalculatePageDuration = false)
        {
            // Forwards to SaveData, leaving saveContainer at its default of false.
            SaveData(checkCurrentPage, recalculatePageDuration);
        }

        public void SaveData(bool checkCurrentPage = true, bool recalculatePageDuration = false, bool saveContainer = false)
        {
            // saveContainer only combines with checkCurrentPage, so SaveData(false, x, true)
            // behaves the same as SaveData(true, x).
            SaveDataCore(checkCurrentPage || saveContainer, recalculatePageDuration);
        }
    }
}
