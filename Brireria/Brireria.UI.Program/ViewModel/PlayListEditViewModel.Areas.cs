/*
 * Manages the widget areas (containers) of the page being edited: it places widgets from an add
 * result into a new or existing area, renumbers stacking order, sizes single-line text, and
 * deletes areas along with their table files and pending Office conversions. Results from the
 * program checker are routed to deletions of widgets, whole pages or areas. After a drag, Office
 * widgets in the moved area get the new geometry and have their images regenerated. The page data
 * in _selectedSceneListItem and the canvas previews held by PreviewManager.Instance are updated
 * together, keyed by UUID strings, so each data change is mirrored on the canvas. The add and
 * area-delete paths end by saving through SaveData and rerunning ProgramRealTimeCheck, which
 * refreshes widget availability and, when a device is selected, rechecks the playlist.
 */
using GongSolutions.Wpf.DragDrop;
using Microsoft.Practices.Composite.Presentation.Commands;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.Network;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Device;
using Brireria.Core.Program;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.ColorfulText;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.ProgramCheck;
using Brireria.Core.Program.ProgramCheck.Models;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.UI.Program.ViewModel.BottomTab;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Microsoft.WindowsAPICodePack.Dialogs;
using Brireria.Core.Program.Helper;
using Brireria.UI.Program.View;
using Brireria.UI.Program.ViewModel.RightProperty;
using Brireria.UI.Program.View.BottomTab;
using System.Windows.Media.Animation;
using Brireria.Core.TaskCenter;
using Brireria.UI.Program.Helper;
using System.IO;
using System.Windows.Threading;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.qt;
using Brireria.Bll.Model.Device;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Program.View;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using Brireria.Base.Threading;
using Brireria.UI.Common.View;
using Brireria.UI.Program.ViewModel.RightProperty.Office;

namespace Brireria.UI.Program.ViewModel;

public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
{
    /// <summary>
    /// Places the widgets of an add result into the area named by result.ParentUuid, creating that
    /// area when the current page lacks it. It returns false with no further effect when there is
    /// no result or no page. It also returns false when a widget UUID has no data in
    /// WidgetDataManager, and widgets handled before that point stay added. It does not save or
    /// rerun checks; FinalizeAddWidgetToArea holds those steps.
    /// </summary>
    private bool AddWidgetToAreaCore(AddWidgetResult result)
    {
        if (result == null || _selectedSceneListItem == null)
        {
            return false;
        }

        var hasAddWidget = false;
        var containerUuid = result.ParentUuid;
        var widgetContainer = _selectedSceneListItem.Page.WidgetContainers.FirstOrDefault(c => containerUuid == c.Uuid.ToString());
        var containerPreview = PreviewManager.Instance.GetContainerPreview(containerUuid);

        // A new area goes on top of the others: with existing ZOrder values 0 and 3 it gets 4, and
        // on an empty page it gets 0. Its layout copies the result rectangle as strings and takes
        // the screen size from the playlist.
        if (widgetContainer == null)
        {
            var zOrder = 0;
            if (_selectedSceneListItem.Page.WidgetContainers.Count != 0)
            {
                zOrder = _selectedSceneListItem.Page.WidgetContainers.Max(x => x.ZOrder) + 1;
            }

            widgetContainer = new WidgetContainerData { Uuid = Guid.Parse(containerUuid), ZOrder = zOrder, Layout = new Brireria.Core.Program.Model.Data.Layout { x = result.Layout.X.ToString(), y = result.Layout.Y.ToString(), width = result.Layout.Width.ToString(), height = result.Layout.Height.ToString(), screenHeight = playListModel.Height, screenWidth = playListModel.Width } };
            containerPreview = AddWidgetContainerPreview(widgetContainer);
            _selectedSceneListItem.Page.WidgetContainers.Add(widgetContainer);
            // Set only when the area was created here; a new area skips the single-line font
            // resizing below.
            hasAddWidget = true;
        }

        WidgetData lastWidget = null;
        foreach (var widgetItem in result.WidgetList)
        {
            lastWidget = WidgetDataManager.Instance.GetWidgetData(widgetItem.Uuid);
            if (lastWidget == null)
            {
                return false;
            }

            NormalizeAspectRatioForJtMedia(lastWidget);
            // Each widget shares the area's Layout object instead of keeping its own, and its
            // metadata is brought in line with that layout.
            lastWidget.Layout = widgetContainer.Layout;
            WidgetDataManager.Instance.UpdateMetaData(lastWidget, widgetContainer.Layout);

            // The test is on the area, not on the incoming widget: once an area holds an Office
            // widget with fixed rows, any widget added to it is deleted again and the tip is
            // shown. Clearing lastWidget keeps the rejected widget from being selected below.
            if (CheckContainerHasExcelFixedRowsWidget(widgetContainer))
            {
                DeleteWidgetById(lastWidget.Uuid.ToString(), widgetContainer, SelectedSceneListItem);
                // 一个区域中只能添加一个Excel固定行控件
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ExcelFixRowsTips"));
                lastWidget = null;
                continue;
            }

            AddWidgetPreview(containerPreview.GetId(), lastWidget);
            widgetContainer.Contents.Widgets.Add(lastWidget);
            if (!hasAddWidget)
            {
                UpdateSingleLineWidgetFontSize(lastWidget, widgetContainer);
            }
        }

        // Widgets are renumbered 1 to n in list order, so the newest widget, appended last, is
        // drawn on top of its area.
        for (var i = 0; i < widgetContainer.Contents.Widgets.Count; i++)
        {
            UpdateWidgetZOrder(widgetContainer.Contents.Widgets[i], i + 1);
        }

        // lastWidget is non-null only if the final widget in the list was accepted; then the area
        // and that widget become the selection. Otherwise the previous selection is shown again on
        // the canvas.
        if (lastWidget != null)
        {
            ContainerSelected = widgetContainer;
            SelectedWidgetItem = lastWidget;
        }
        else if (SelectedWidgetItem != null)
        {
            containerPreview?.StartPreview();
            PreviewManager.Instance.GetWidgetPreview(SelectedWidgetItem?.Uuid.ToString())?.SetWidgetSelect(true);
        }

        // Reapplies every area's stored ZOrder to its preview, so the canvas order matches the
        // data, including the newly created area.
        for (var i = 0; i < _selectedSceneListItem.Page.WidgetContainers.Count; i++)
        {
            UpdateWidgetContainerZOrder(_selectedSceneListItem.Page.WidgetContainers[i], _selectedSceneListItem.Page.WidgetContainers[i].ZOrder);
        }

        RaisePropertyChanged("ClearIsEnabled");
        return true;
    }

    /// <summary>
    /// Runs the follow-up steps for an add in a fixed order: widget durations are set before
    /// SaveData so they are stored, then the AI resize logic is told of the edit, then the program
    /// check runs on the saved state.
    /// </summary>
    private void FinalizeAddWidgetToArea()
    {
        if (_selectedSceneListItem == null)
        {
            return;
        }

        SetJtProgramWidgetDuration();
        SaveData(true);
        AiResize.OnCanvasEdited();
        ProgramRealTimeCheck();
    }

    /// <summary>
    /// Sets the font of an auto-sized, single-line ARCH_TEXT or COLORFUL_TEXT widget from the area
    /// height. The size is the height times 0.72, truncated and clamped to 8 to 512: a height of
    /// 100 gives 72, a height of 5 gives 3 and is raised to 8, and a height of 1000 gives 720 and
    /// is cut to 512. Other types, multi-line text and fixed-size text are left unchanged.
    /// </summary>
    private static void UpdateSingleLineWidgetFontSize(WidgetData lastWidget, WidgetContainerData widgetContainerData)
    {
        if (lastWidget.Type != MediaTypeEnum.ARCH_TEXT.ToString() && lastWidget.Type != MediaTypeEnum.COLORFUL_TEXT.ToString())
        {
            return;
        }

        if (!lastWidget.singleLine)
        {
            return;
        }

        var widgetPreview = PreviewManager.Instance.GetWidgetPreview(lastWidget?.Uuid.ToString());
        if (lastWidget?.Type == MediaTypeEnum.ARCH_TEXT.ToString())
        {
            // For rich text only the first text attribute's font is resized, and the whole content
            // is pushed to the preview again.
            var media = lastWidget.GetMetadata<RichTextInfo>();
            if (media?.IsAutoFontSize == true)
            {
                var font = media.Content?.TextAttributes?.FirstOrDefault()?.TextInfo?.Font;
                if (font != null)
                {
                    media.Content.TextAttributes.FirstOrDefault().TextInfo.Font.Size = Math.Max(8, Math.Min(512, (int)(widgetContainerData.Layout.heightNum * 0.72)));
                    // 画布展示
                    if (widgetPreview is TextWidgetPreview textWidgetPreview)
                    {
                        textWidgetPreview.setSource(media.Content);
                    }
                }
            }
        }
        else if (lastWidget?.Type == MediaTypeEnum.COLORFUL_TEXT.ToString())
        {
            // For colorful text the single TextProperty font is resized, and only the new size is
            // sent to the preview.
            var media = lastWidget.GetMetadata<ColorfulTextMediaInfo>();
            if (media?.IsAutoFontSize == true)
            {
                if (media.ContentInfo?.TextProperty.Font != null)
                {
                    media.ContentInfo.TextProperty.Font.Size = Math.Max(8, Math.Min(512, (int)(widgetContainerData.Layout.heightNum * 0.72)));
                    // 画布展示
                    if (widgetPreview is ColorTextWidgetPreview colorTextWidgetPreview)
                    {
                        colorTextWidgetPreview.SetFontSize(media.ContentInfo.TextProperty.Font.Size);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sets the stored z order and passes the same value to the canvas preview; an area with no
    /// preview gets only the data change.
    /// </summary>
    private void UpdateWidgetContainerZOrder(WidgetContainerData pageWidgetContainer, int zOrder)
    {
        pageWidgetContainer.ZOrder = zOrder;
        PreviewManager.Instance.GetContainerPreview(pageWidgetContainer.Uuid.ToString())?.SetWidgetZ(zOrder);
    }

    /// <summary>
    /// Same as for areas but for one widget inside its area; the preview lookup may find nothing,
    /// and then only the data changes.
    /// </summary>
    private void UpdateWidgetZOrder(WidgetData widget, int zOrder)
    {
        widget.ZOrder = zOrder;
        PreviewManager.Instance.GetWidgetPreview(widget.Uuid.ToString())?.SetWidgetZ(zOrder);
    }

    /// <summary>
    /// True when the area already holds an Office_Excel-type widget whose OfficeData has FixedRows
    /// above 0. Missing metadata counts as false.
    /// </summary>
    private static bool CheckContainerHasExcelFixedRowsWidget(WidgetContainerData widgetContainerData)
    {
        return widgetContainerData.Contents.Widgets.Any(n =>
        {
            if (n.Type != MediaTypeEnum.OfficeControl.ToString())
            {
                return false;
            }

            var excelData = n.GetMetadata<OfficeData>();
            // FixedRows is compared through a null-conditional, so a widget whose metadata cannot
            // be read gives false instead of throwing.
            return excelData?.FixedRows > 0;
        });
    }

    /// <summary>
    /// Called when a widget container is deleted.
    /// </summary>
    public void OnDeleteWidgetContainer()
    {
        // Does nothing without a selected area; otherwise it deletes that area from the selected
        // page and then rechecks, refreshes ClearIsEnabled and closes the text editor.
        if (ContainerSelected == null)
        {
            return;
        }
        DeleteWidgetContainerById(ContainerSelected.Uuid.ToString(), SelectedSceneListItem);
        ProgramRealTimeCheck();
        RaisePropertyChanged("ClearIsEnabled");
        HideTextEdit();
    }

    /// <summary>
    /// Removes one area from the given page: Office conversions and table files of its widgets are
    /// cleaned up first, then the data entry and its canvas preview are removed. An empty UUID, a
    /// null page or an unknown UUID leaves everything unchanged and saves nothing.
    /// </summary>
    private void DeleteWidgetContainerById(string uuid, SceneData sceneData)
    {
        if (string.IsNullOrEmpty(uuid) || sceneData == null)
        {
            return;
        }

        var widgetContainerData = sceneData.Page.WidgetContainers.FirstOrDefault(x => x.Uuid.ToString() == uuid);
        if (widgetContainerData == null)
        {
            return;
        }

        DeleteWidgetData(widgetContainerData);
        sceneData.Page.WidgetContainers.Remove(widgetContainerData);
        PreviewManager.Instance.DisposeWidgetContainerPreview(uuid);
        // Selection is moved only when the page is the one on screen. The last remaining area
        // becomes selected along with its first widget; if that area is empty, the previous widget
        // selection is kept. With no areas left, the widget selection is cleared.
        if (sceneData.Uuid == SelectedSceneListItem?.Uuid)
        {
            ContainerSelected = sceneData.Page.WidgetContainers.LastOrDefault();
            if (ContainerSelected != null)
            {
                if (ContainerSelected.Contents.Widgets.Count > 0)
                {
                    SelectedWidgetItem = ContainerSelected.Contents.Widgets[0];
                }
                PreviewManager.Instance.GetContainerPreview(ContainerSelected.Uuid.ToString()).SetWidgetSelect(true);
            }
            else
            {
                SelectedWidgetItem = null;
            }
        }
        SaveData(true);
        AiResize.OnCanvasEdited();
    }

    /// <summary>
    /// For each widget in the area it cancels pending PDF conversion, clears its conversion
    /// generation and deletes table source files; the widget list itself is not changed here.
    /// </summary>
    private void DeleteWidgetData(WidgetContainerData container)
    {
        if (container == null)
        {
            return;
        }

        foreach (var widgetData in container.Contents.Widgets)
        {
            OfficeToImageGroupHelper.CancelPdfConversion(widgetData.Uuid);
            OfficeToImageGroupHelper.ClearOfficeConversionGeneration(widgetData.Uuid);
            DeleteTableMedia(widgetData);
        }
    }

    /// <summary>
    /// Deletes the source file of a TABLE widget. Any failure, such as a missing or locked file, is
    /// caught and logged at info level, so deleting the area continues.
    /// </summary>
    private static void DeleteTableMedia(WidgetData widgetData)
    {
        try
        {
            if (widgetData.Type == MediaTypeEnum.TABLE.ToString() && widgetData?.OriginalDataSource != null)
            {
                File.Delete(widgetData.OriginalDataSource);
            }
        }
        catch (Exception ex)
        {
            NLogHelper.LogInfo(LogModuleType.TABULAR_PROCESSING_EDITING, $"DeleteTableMedia {widgetData.OriginalDataSource} error:{ex.Message}");
        }
    }

    /// <summary>
    /// Deletes a widget container from the scene with the given UUID.
    /// </summary>
    /// <param name="sceneUuid">The UUID of the scene.</param>
    /// <param name="widgetContainerUuid">The UUID of the widget container.</param>
    private void DeleteAllWidgetContainerById(string sceneUuid, string widgetContainerUuid)
    {
        if (string.IsNullOrEmpty(sceneUuid) || string.IsNullOrEmpty(widgetContainerUuid))
        {
            return;
        }
        // Unlike DeleteWidgetContainerById, the page is looked up by UUID over the whole playlist,
        // so areas on pages that are not on screen can be removed.
        var sceneData = PlayListModel?.SceneItems?.FirstOrDefault(x => x.Uuid.ToString() == sceneUuid);
        if (sceneData == null || sceneData.Page == null)
        {
            return;
        }

        DeleteWidgetContainerById(widgetContainerUuid, sceneData);
    }

    public ICommand GoToTodayCommand
    {
        get
        {
            // Each read of the property builds a new command bound to GoToToday.
            return new DelegateCommand<object>(GoToToday);
        }
    }

    /// <summary>
    /// Gets or sets the date picker time.
    /// </summary>
    public DateTime DatePickerTime
    {
        get
        {
            return _datePickerTime;
        }
        set
        {
            _datePickerTime = value;
            RaisePropertyChanged("DatePickerTime");
        }
    }

    /// <summary>
    /// Sets the picker to the current date at midnight; the DatePickerTime setter raises the change
    /// notification.
    /// </summary>
    private void GoToToday(object obj)
    {
        DatePickerTime = DateTime.Today;
    }

    /// <summary>
    /// Handles the real-time program check message.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The event arguments.</param>
    private void OnProgramRealTimeCheckAction(object sender, global::Base.MessageCenter.MessageEventArgs e)
    {
        ProgramRealTimeCheck();
    }

    /// <summary>
    /// Checks the real-time program.
    /// </summary>
    private void ProgramRealTimeCheck()
    {
        // Widget availability is refreshed even with no device selected; the full playlist check
        // runs only when a device tree item is selected, using its device model.
        CheckWidgetEnable();
        var deviceItem = SelectedTreeItemModel;
        if (deviceItem != null)
        {
            Core.Program.ProgramCheck.ProgramCheckManager.GetInstance().ProgramCheck(playListModel, deviceItem.DeviceModel);
        }
    }
    private void CheckWidgetEnable()
    {
        // The callback receives null when no page is selected, and the AI capsule mode is
        // refreshed afterward in either case.
        var currentWidgetContainers = _selectedSceneListItem?.Page.WidgetContainers;
        OnWidgetChangedCallback?.Invoke(currentWidgetContainers);
        RefreshAiCapsuleMode();
    }
    /// <summary>
    /// Maps a checker finding to a repair: media-level problems delete the listed widgets, a page
    /// problem deletes the page, and area or single-page problems delete the listed areas. ERROR,
    /// TimeInvalid, UpgradeOfficeImages and any type not listed do nothing.
    /// </summary>
    public void OnProgramCheckDeleteAction(ErrorContent errorContent)
    {
        var sceneUuid = errorContent.PageErrorData.SceneUuid;
        switch (errorContent.PublishErrorType)
        {
            case PublishErrorType.ERROR: break;
            case PublishErrorType.PublishCheck_Tips_Publish_TimeInvalid: break;
            case PublishErrorType.PublishCheck_Tips_Publish_DownLoadFile:
            case PublishErrorType.PublishCheck_Tips_Publish_FileNotExists:
            case PublishErrorType.PublishCheck_Tips_Publish_NotMatchDevice:
            case PublishErrorType.PublishCheck_Tips_Publish_DeleteMedia:
            case PublishErrorType.PublishCheck_Tips_Publish_QRRequireNetwork:
                PublishCheck_DeleteWidget(sceneUuid, errorContent);
                break;
            case PublishErrorType.PublishCheck_Tips_Publish_DeletePage:
                PublishCheck_DeletePage(sceneUuid, errorContent);
                break;
            case PublishErrorType.PublishCheck_Tips_Publish_DeleteWidgetContainer:
                PublishCheck_DeleteWidgetContainer(sceneUuid, errorContent);
                break;
            case PublishErrorType.PublishCheck_Tips_Publish_MediaInfoNotExists_PageOnlyOne:
            case PublishErrorType.PublishCheck_Tips_Publish_MediaContainerNotExists_PageOnlyOne:
                PublishCheck_DeleteWidgetContainer(sceneUuid, errorContent);
                break;
            case PublishErrorType.PublishCheck_Tips_Publish_WidgetDataEmptyDeleteWidget:
                PublishCheck_DeleteWidget(sceneUuid, errorContent);
                break;
            case PublishErrorType.UpgradeOfficeImages:
                break;
        }
    }
    /// <summary>
    /// Deletes each widget named in the error data by its page, area and widget UUIDs, then runs
    /// the check once after all deletions.
    /// </summary>
    private void PublishCheck_DeleteWidget(Guid sceneUuid, ErrorContent errorContent)
    {
        foreach (var errorDataList in errorContent.ErrorDataLists)
        {
            var widgetContainerUuid = errorDataList.WidgetContainerUuid;
            var widgetUuid = errorDataList.WidgetUuid;
            DeleteAllPlaylistWidgetById(sceneUuid.ToString(), widgetContainerUuid.ToString(), widgetUuid.ToString());
        }
        ProgramRealTimeCheck();
    }
    /// <summary>
    /// Acts only on DeletePage errors. The page on screen is deleted only if another page remains;
    /// a page that is not on screen is deleted without that count check. The two cases call
    /// SaveData with different flags.
    /// </summary>
    private void PublishCheck_DeletePage(Guid sceneUuid, ErrorContent errorContent)
    {
        if (errorContent.PublishErrorType != PublishErrorType.PublishCheck_Tips_Publish_DeletePage)
            return;

        // 当前选中的页面是要删除的页面
        var isDeleteSelected = SelectedSceneListItem?.Uuid == sceneUuid;
        if (PlayListModel != null)
        {
            if (isDeleteSelected && SelectedSceneListItem != null)
            {
                // 最后一个页面不可删除
                if (PlayListModel.SceneItems.Count <= 1)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("PublishCheck_Tips_PageOnlyOne_CannotDelete"));
                    return;
                }
                DeletePageByUuid(sceneUuid);
                SaveData(false);
            }
            else
            {
                // 除当前选中的页面之外的页面删除，不用切换当前的页面
                DeletePageByUuid(sceneUuid);
                SaveData(true);
            }

            // 更新页面列表
            if (WidContainerSettingControlViewModel != null)
            {
                // The area settings panel's selected page is read before UpdatePages rebuilds its
                // list, so the choice can be restored; if that page was the one deleted, the first
                // remaining page is chosen instead.
                var selectedPageUuid = WidContainerSettingControlViewModel.SelectedPage?.Uuid;
                WidContainerSettingControlViewModel.UpdatePages(PlayListModel);

                if (selectedPageUuid == sceneUuid)
                {
                    WidContainerSettingControlViewModel.SelectedPage = WidContainerSettingControlViewModel.CurrentPages?.FirstOrDefault();
                }
                else if (selectedPageUuid != null)
                {
                    WidContainerSettingControlViewModel.SetSelectedPage((Guid)selectedPageUuid);
                }
            }

            // 重新检查
            ProgramRealTimeCheck();
        }
    }
    /// <summary>
    /// Removes the first page with the given UUID and records a tracking event with its name, or an
    /// empty name; an unknown UUID does nothing and records nothing.
    /// </summary>
    private void DeletePageByUuid(Guid sceneUuid)
    {
        var pageData = PlayListModel?.SceneItems?.FirstOrDefault(x => x.Uuid == sceneUuid);
        if (pageData != null)
        {
            PlayListModel?.SceneItems.Remove(pageData);

            // 追踪：删除页面
            TrackMediaEdit(MediaTypeManagerOperationType.DelPage, pageData.Page?.Name ?? string.Empty, "");
        }
    }
    /// <summary>
    /// Acts only on the three area-related error types. The area UUIDs are copied to a list first,
    /// and each area is deleted from the error's page before one final check.
    /// </summary>
    private void PublishCheck_DeleteWidgetContainer(Guid sceneUuid, ErrorContent errorContent)
    {
        if (errorContent.PublishErrorType != PublishErrorType.PublishCheck_Tips_Publish_DeleteWidgetContainer &&
            errorContent.PublishErrorType != PublishErrorType.PublishCheck_Tips_Publish_MediaInfoNotExists_PageOnlyOne &&
            errorContent.PublishErrorType != PublishErrorType.PublishCheck_Tips_Publish_MediaContainerNotExists_PageOnlyOne)
            return;

        foreach (var item in errorContent.ErrorDataLists.Select(x => x.WidgetContainerUuid).ToList())
        {
            DeleteAllWidgetContainerById(sceneUuid.ToString(), item.ToString());
        }
        ProgramRealTimeCheck();
    }
    /// <summary>
    /// Called when a drag-and-drop operation is completed.
    /// </summary>
    /// <param name="result">The result of the drag-and-drop operation.</param>
    public void OnDragInfoChanged(DragInfoChangedResult result)
    {
        // result.Id is compared with the UUID strings of areas on the selected page only; an area
        // found nowhere there is passed on as null and ignored.
        if (result == null || SelectedSceneListItem == null)
        {
            return;
        }

        var currentContainer = SelectedSceneListItem.Page.WidgetContainers.FirstOrDefault(container => container.Uuid.ToString() == result.Id);
        UpdateOfficeLayoutReload(currentContainer, result);
    }

    /// <summary>
    /// After a drag ends with a released rectangle, each Office widget in the area gets the
    /// playlist screen size (0 when there is no playlist) and, if its size changed, the new
    /// rectangle. Other widget types are skipped.
    /// </summary>
    private void UpdateOfficeLayoutReload(WidgetContainerData currentContainer, DragInfoChangedResult result)
    {
        if (currentContainer == null || result.Released == null)
        {
            return;
        }

        foreach (var widget in currentContainer.Contents.Widgets)
        {
            if (widget.Type != MediaTypeEnum.OfficeControl.ToString())
            {
                continue;
            }

            widget.Layout.screenWidth = PlayListModel?.Width ?? 0;
            widget.Layout.screenHeight = PlayListModel?.Height ?? 0;
            // Sizes are compared in string form against OldLayout. When the width and height are
            // unchanged, as after a pure move, the widget keeps its layout and no images are
            // regenerated.
            if (widget.OldLayout.width == result.Released.Width.ToString() && widget.OldLayout.height == result.Released.Height.ToString())
            {
                widget.OldLayout.width = result.Released.Width.ToString();
                widget.OldLayout.height = result.Released.Height.ToString();
                continue;
            }

            widget.OldLayout.width = result.Released.Width.ToString();
            widget.OldLayout.height = result.Released.Height.ToString();
            widget.Layout.Setxyzwh(result.Released.X.ToString(), result.Released.Y.ToString(), result.Released.Width.ToString(), result.Released.Height.ToString());
            var metadata = widget.GetMetadata<OfficeData>();
            // Widgets with unreadable metadata or of PPT type stop after the layout update and
            // regenerate nothing.
            if (metadata == null || metadata.OfficeType == OfficeDataType.Ppt)
            {
                continue;
            }

            // word需要根据宽高手动触发刷新生成操作
            var generatedImageControl = RightPropertyControlManager.Instance.GetOrCreatePropertyControl(widget, ProgramRealTimeCheck, false);
            if (generatedImageControl != null)
            {
                if (generatedImageControl.DataContext is WordPropertyControlViewModel wordProperty)
                {
                    wordProperty.ReloadOfficePictureList();
                }
            }

            if (generatedImageControl != null)
            {
                if (generatedImageControl.DataContext is ExcelPropertyControlViewModel excelProperty)
                {
                    excelProperty.ReloadOfficePictureList();
                }
            }

            if (generatedImageControl != null)
            {
                if (generatedImageControl.DataContext is PdfPropertyControlViewModel pdfProperty)
                {
                    pdfProperty.ReloadOfficePictureList();
                }
            }
        }
    }
}
