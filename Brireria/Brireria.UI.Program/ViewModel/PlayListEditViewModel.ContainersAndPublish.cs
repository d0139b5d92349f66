/*
 * Manages the widget containers on the selected scene page and publishes the playlist to a device.
 * AddWidgetConToEditArea builds a new container: it gets a fresh Uuid, a z-order one above the
 * page's current maximum, a pixel layout taken from a percentage border of the playlist
 * resolution, and a numbered name. The container is then added to the page and can get a preview.
 * Selection arrives through OnSelectWidget and OnWidgetDoubleClick and sets ContainerSelected and
 * SelectedWidgetItem. Layout edits come back through the layout callback
 * RaiseDragHelperAndSelectImage, which pushes the value to the preview and saves. Device tree
 * selection refreshes the device-dependent flags and suppresses device-related saving while the
 * device Sn changes; publishing runs a fixed chain of gates before Publish.StartPublish.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.ProgramCheck;
using Brireria.Core.Program.Publish;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.View;
using BLL.Program;
using Config;
using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.TrackingPoint.Models;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.UI.Program.View.BottomTab;
using Brireria.UI.Program.ViewModel.BottomTab;
using Brireria.UI.Program.ViewModel.RightProperty;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.TaskCenter;
using Brireria.Bll.Model.Device;
using Brireria.UI.Program.ViewModel.RightProperty.Text;
using Brireria.UI.Program.ViewModel.RightProperty.ColorText;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// Selects the container at index 0 of the selected page's list, which is its position in
        /// the list and not its lowest or highest ZOrder. It marks that container's preview as
        /// selected, makes it ContainerSelected and recalculates the page duration. A null or empty
        /// list clears ContainerSelected instead.
        /// </summary>
        private void SetFirstConSelected()
        {
            var wgContainers = this.SelectedSceneListItem?.Page?.WidgetContainers;
            if (wgContainers != null && wgContainers.Count > 0)
            {
                var wc = wgContainers[0];
                var uuid = wc.Uuid.ToString();
                if (uuid != null)
                {
                    // GetContainerPreview can return null here, and selection still goes ahead
                    // without a preview being highlighted.
                    PreviewManager.Instance.GetContainerPreview(uuid)?.SetWidgetSelect(true);
                    this.ContainerSelected = wc;
                    // Copies the current playlist width and height into the selected layout, so
                    // any bound computed later from it uses the current screen.
                    UpdateContainerSelectedScreenSize();
                    
                    // 播放时长：播放页面后重新计算播放时长
                    // 注意：必须放在 SetWidgetSelect 之后，确保窗口已经被选中
                    if (this.SelectedSceneListItem != null)
                    {
                        var pageName = this.SelectedSceneListItem?.Page?.Name ?? "未知页面";
                        var pageUuid = this.SelectedSceneListItem?.Uuid ?? Guid.Empty;
                        var currentDuration = this.SelectedSceneListItem?.Duration;
                        
                        // The page-name fallback and Guid.Empty only affect this log text; the
                        // duration recalculation below works on SelectedSceneListItem itself.
                        Brireria.Base.Log.NLogHelper.LogInfo(
                           Base.Log.LogModuleType.PlayListEditViewModel,
                            $"播放时长：选中第一个窗口 - 页面: {pageName} (UUID: {pageUuid}), 当前Duration: {currentDuration}ms"
                        );
                        
                        // 重新计算页面播放时长（只计算，不更新播放列表，避免保存操作）
                        Brireria.Core.Program.Utils.RecalculatePageDurationCalcOnly(this.SelectedSceneListItem, ProgramTypeExtensions.IsJtProgram(this.ProgramType));
                    }
                }
            }
            else
            {
                this.ContainerSelected = null;
            }
        }

        /// <summary>
        /// Does nothing when sceneData is null. A zOrder of -1 means "put on top"; a null layout
        /// means "derive it from border"; addPreview false only adds the data to the page.
        /// </summary>
        private void AddWidgetConToEditArea(SceneData sceneData, MediaTypeEnum obj, Layout layout = null, int zOrder = -1, bool addPreview = true , LayoutBorder border = null )
        {
            if (sceneData == null)
            {
                return;
            }
            //初始化WidgetContainers
            if (this.SelectedSceneListItem != null)
            {
                // The list initialized here belongs to SelectedSceneListItem, while
                // AddWidgetContanerData reads sceneData.Page.WidgetContainers directly, so the
                // scene passed in needs an existing list. An empty list is replaced as well as a
                // null one.
                if (this.SelectedSceneListItem?.Page.WidgetContainers == null || this.SelectedSceneListItem?.Page.WidgetContainers.Count == 0)
                {
                    this.SelectedSceneListItem.Page.WidgetContainers = new ObservableCollection<WidgetContainerData>();
                }

            }

            // The enum value goes through int and then byte; Convert.ToByte throws
            // OverflowException for any value outside 0 to 255.
            MediaTypeEnum _type = (MediaTypeEnum)Convert.ToByte(Convert.ToInt32(obj));

            WidgetContainerData widgetContainer = new WidgetContainerData();

            widgetContainer.Uuid = Guid.NewGuid();
            // WCtype stores the enum member name as text, for example "PICTURE".
            widgetContainer.WCtype = _type.ToString();
            // This is only the base name; AddWidgetContanerData strips digits from it and appends
            // a running number.
            widgetContainer.Name = ResourceDictionaryManager.GetResource("GeneralWindow");
            // Example: existing z-orders 0, 3 and 5 give 6; an empty page makes GetZorderList
            // return 0, so the new container gets 1.
            widgetContainer.ZOrder = zOrder == -1 ? GetZorderList() + 1 : zOrder;

            // With no layout given, the border is turned into pixels in the container's own
            // Layout; SetMediaLayout reads border without a null check whenever playListModel
            // exists.
            if (layout == null)
            {
                SetMediaLayout(widgetContainer.Layout, border);
            }
            else
            {
                widgetContainer.Layout = layout;
            }
            // The screen size is written again on both branches, so a passed-in layout also gets
            // the current resolution, or 0 when there is no playlist model.
            widgetContainer.Layout.screenHeight = this.playListModel == null ? 0 : this.playListModel.Height;
            widgetContainer.Layout.screenWidth = this.playListModel == null ? 0 : this.playListModel.Width;
            // Wiring the callback lets later X, Y, W and H edits on this layout reach the canvas
            // preview and be saved.
            widgetContainer.Layout.CallBack = RaiseDragHelperAndSelectImage;

            // Data is added before the preview is created, so the container is already in the page
            // list when its preview appears.
            AddWidgetContanerData(sceneData, widgetContainer);

            if (addPreview)
            {
                AddWidgetContainerPreview(widgetContainer);
            }
        }

        /// <summary>
        /// Gives the container a name that is unique per base name. Example: base "Window" with
        /// existing "Window1", "Window3" and "Text2" leads to a maximum of 3 (Text2 counts as 0),
        /// so the new name is "Window4".
        /// </summary>
        private static void AddWidgetContanerData(SceneData sceneData , WidgetContainerData widgetContainer)
        {
            if (sceneData == null)
            {
                return;
            }

            var max = 0;
            // The one-second timeout bounds each match on these short names.
            var regex = new Regex(@"\d+", RegexOptions.None, TimeSpan.FromSeconds(1));

            // When the proposed name holds digits, every occurrence of its first digit run is
            // removed, so numbering always restarts from the plain base name.
            if(regex.IsTryMatch(widgetContainer.Name))
            {
                widgetContainer.Name=widgetContainer.Name.Replace(regex.Match(widgetContainer.Name).Value, "");
            }

            if (sceneData.Page.WidgetContainers.Count > 0)
            {
                // Contains is a substring test, so a name such as "MyWindow7" also counts toward
                // the maximum for base "Window".
                if (sceneData.Page.WidgetContainers.Any(x => x.Name.Contains(widgetContainer.Name)))
                {
                    // Only the first digit run of each matching name is read. A matching name
                    // without digits yields 0, and a digit run too long for an int makes
                    // Convert.ToInt32 throw OverflowException.
                    max = sceneData.Page.WidgetContainers.Max(x =>
                    {
                        if (x.Name.Contains(widgetContainer.Name))
                        {
                            var str = regex.Match(x.Name).Value;
                            if (str != "")
                            {
                                return Convert.ToInt32(str);
                            }
                            else
                            {
                                return 0;
                            }
                        }
                        else
                        {
                            return 0;
                        }
                    });
                    // If names match but none carry a number, the maximum is 0 and the suffix
                    // becomes 1.
                    widgetContainer.Name = widgetContainer.Name + (max + 1).ToString();
                }
                else
                {
                    // The first container with this base name gets the suffix 1; the same happens
                    // on an empty page below.
                    widgetContainer.Name = widgetContainer.Name + 1.ToString();
                }
            }
            else
            {
                widgetContainer.Name = widgetContainer.Name + 1.ToString();
            }

            // The container is added only after naming, so its own name never takes part in the
            // maximum search.
            sceneData.Page.WidgetContainers.Add(widgetContainer);
        }

        /// <summary>
        /// Returns the highest ZOrder on the selected page, or 0 when there is no page or no
        /// containers; null entries count as 0. This reads SelectedSceneListItem, not the scene
        /// passed to AddWidgetConToEditArea.
        /// </summary>
        private int GetZorderList()
        {
            var zorderList = new List<int>();

            if (this.SelectedSceneListItem?.Page != null)
            {
                //窗口列表Z值信息
                var listZ = new List<int>(this.SelectedSceneListItem.Page.WidgetContainers.Select(x => x?.ZOrder ?? 0));

                zorderList.TryAddAll(listZ);
            }

            if (zorderList.Count == 0)
            {
                return 0;
            }
            else
            {
                return zorderList.Max();
            }
        }

        /// <summary>
        /// Turns a percentage border into pixel strings and leaves the layout untouched when no
        /// playlist is loaded. Example on 1920x1080: PercentX 25 gives x "480", PercentWidth 50
        /// gives width "960", and XMax becomes 1920 - 960 = 960.
        /// </summary>
        private void SetMediaLayout(Layout layout, LayoutBorder border)
        {
            if(this.playListModel == null)
            {
                return;
            }

            layout.screenHeight = this.playListModel.Height;
            layout.screenWidth = this.playListModel.Width;

            // The int cast drops any fraction, so pixel positions are rounded toward zero.
            layout.x = ((int)(border.PercentX * this.playListModel.Width / 100)).ToString();
            layout.y = ((int)(border.PercentY * this.playListModel.Height / 100)).ToString();
            layout.width = ((int)(border.PercentWidth * this.playListModel.Width / 100)).ToString();
            layout.height = ((int)(border.PercentHeight * this.playListModel.Height / 100)).ToString();

            // XMax and YMax are the largest origin that keeps the box on screen; WMax and HMax
            // allow the full screen size.
            layout.XMax = Convert.ToInt32(layout.screenWidth - Convert.ToInt32(layout.width));
            layout.YMax = Convert.ToInt32(layout.screenHeight - Convert.ToInt32(layout.height));

            layout.WMax = Convert.ToInt32(layout.screenWidth - 0);
            layout.HMax = Convert.ToInt32(layout.screenHeight - 0);
        }

        private void UpdateContainerSelectedScreenSize()
        {
            // Does nothing when nothing is selected, the selection has no layout, or no playlist
            // is loaded.
            if (this.ContainerSelected?.Layout != null && this.playListModel != null)
            {
                this.ContainerSelected.Layout.screenHeight = this.playListModel.Height;
                this.ContainerSelected.Layout.screenWidth = this.playListModel.Width;
            }
        }

        /// <summary>
        /// 选中 widget
        /// </summary>
        /// <param name="selectWidgetContainerId"></param>
        /// <param name="selectWidgetId"></param>
        public void OnSelectWidget(string selectWidgetContainerId, string selectWidgetId)
        {
            // A container id that cannot be parsed, names no container on the page, or has no
            // preview ends the call with no change. An empty id with a container selected passes
            // on: the id comparison below then clears ContainerSelected, so an empty id deselects.
            Brireria.Core.Program.Model.Data.WidgetContainerData contData = null;
            if (!string.IsNullOrEmpty(selectWidgetContainerId))
            {
                if (!Guid.TryParse(selectWidgetContainerId, out Guid containerUuid))
                {
                    return;
                }
                contData = this.SelectedSceneListItem?.Page?.WidgetContainers?.FirstOrDefault(x => x.Uuid == containerUuid);
                // A container that is still listed but whose preview window has already been
                // released is ignored.
                if (contData == null || PreviewManager.Instance.GetContainerPreview(contData.Uuid.ToString()) == null) //无窗口时释放掉，未及时更新
                    return;
            }
            else if (this.ContainerSelected == null)
            {
                return;
            }

            // 长流程内多次调用选中逻辑，每次都抑制一次，避免选中画框抖动；仅在 try 内有异常时也会跑 finally
            AiResize.BeginSuppressCanvasEditHide();
            try
            {
                // isSelectRelated stays false for the whole switch and is set back to true only
                // after a normal finish; the finally block does not reset it.
                this.isSelectRelated = false;
                if (this.ContainerSelected != null)
                {
                    // Leaving a different container calls StartPreview on its preview and clears
                    // the selection before the new container is assigned.
                    if (this.ContainerSelected.Uuid.ToString() != selectWidgetContainerId)
                    {
                        var preview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected.Uuid.ToString());
                        preview?.StartPreview();

                        this.ContainerSelected = null;
                    }
                }

                if (this.SelectedSceneListItem != null && contData != null)
                {
                    this.ContainerSelected = contData;
                    UpdateContainerSelectedScreenSize();
                    
                    // Picks the widget with the requested id and falls back to the first widget;
                    // the result is null when the container holds no widgets.
                    SelectedWidgetItem = this.ContainerSelected.Contents.Widgets.FirstOrDefault(x => x.Uuid.ToString() == selectWidgetId)
                                         ?? this.ContainerSelected.Contents.Widgets.FirstOrDefault();
                    GetJtProtocolModels();
                }
                // With no selection, _conHeight becomes 0 before the program check runs.
                _conHeight = this.ContainerSelected?.Layout.heightNum ?? 0;
                ProgramRealTimeCheck();
                this.isSelectRelated = true;
            }
            finally
            {
                AiResize.ScheduleEndSuppressCanvasEditHide();
            }
        }

        public void OnCurrentWidgetChanged(string id)
        {
        }

        /// <summary>
        /// A double-click on a database, table or text widget is handed to that property panel. Any
        /// other double-click stretches the selected container over the whole screen, from 0,0 to
        /// the playlist width and height.
        /// </summary>
        public void OnWidgetDoubleClick(string selectedWidgetId)
        {
            if (this.playListModel == null)
            {
                return;
            }
            // 判断双击的类型，如果是数据库、表格或文本，则调用其属性界面的双击事件。
            if (CurrentControl is System.Windows.Controls.UserControl curControl && curControl.DataContext is WidgetPropertyBaseViewModel curContext)
            {
                if (curContext is Brireria.UI.Program.ViewModel.RightProperty.DataBase.DataBasePropertyControlViewModel
                    || curContext is Brireria.UI.Program.ViewModel.RightProperty.Table.TablePropertyControlViewModel
                    || curContext is TextPropertyBaseViewModel)
                {
                    curContext.OnWidgetDoubleClick();
                    return;
                }
            }
            SetSelectWidgetContainerLayout(0, 0, (int)this.playListModel.Width, (int)this.playListModel.Height);
            // The new full height is reported separately after the layout call.
            OnContainerLayoutHeightPropertyChanged((int)this.playListModel.Height);
        }

        ///  两种情况会更新图层
        /// 1、在属性界面点宽高输入框，会更新图层
        /// 2、在图层拖动，会触发属性界面控件属性值发生变化，从而过来这里更新图层，图层会闪一下，所以在拖动的时候不需要更新图层，
        /// 采用类似commit方式，拖动鼠标的时候不进行更改，在拖动结束后再提交
        private void RaiseDragHelperAndSelectImage(string Type, int Value)
        {
            // Type is matched case-insensitively against X, Y, W and H. The value sent to the
            // preview is read back from the layout's numeric properties xNum, yNum, widthNum and
            // heightNum.
            MediaWidgetBase _conPreview = null;
            if (this.ContainerSelected?.Layout == null)
            {
                return;
            }

            _conPreview = PreviewManager.Instance.GetContainerPreview(ContainerSelected.Uuid.ToString());
            var layout = this.ContainerSelected.Layout;
            // While dragging, both the preview update and the save are skipped; the save happens
            // on a later callback once IsDruging is false.
            if (IsDruging)
            {
                return;
            }
            // A null Type throws here; any other unknown letter skips the preview update but still
            // reaches the save below.
            switch (Type.ToUpper())
            {
                case "X":
                    _conPreview?.SetWidgetX((float)layout.xNum);
                    break;

                case "Y":
                    _conPreview?.SetWidgetY((float)layout.yNum);
                    break;

                case "W":
                    _conPreview?.SetWidgetWidth((float)layout.widthNum);
                    break;

                case "H":
                    _conPreview?.SetWidgetHeight((float)layout.heightNum);
                    break;
                default:
                    break;
            }
            // Every accepted callback saves the container data and marks the canvas as edited for
            // AiResize.
            SaveData(saveContainer: true);
            AiResize.OnCanvasEdited(true);
        }

        /// <summary>
        /// Builds the preview class that matches widget.Type and registers it under the widget's
        /// Uuid string. If the string does not parse, t holds the enum's zero value and the switch
        /// acts on that value.
        /// </summary>
        private void AddWidgetPreview(nint containerId, WidgetData widget, bool isSelect = false, bool isCreate = true)
        {
            WidgetPreviewBase wp = null;
            Enum.TryParse(widget.Type, out MediaTypeEnum t);
            switch (t)
            {
                case MediaTypeEnum.PICTURE:
                    wp = new PictureWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.VIDEO:
                    wp = new VideoThumbWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.GIF:
                    wp = new GifWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.RT_MEDIA:
                    wp = new RealTimeWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.SIMPLE_WEATHER:
                    wp = new SimpleWeatherWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.ARCH_TEXT:
                    // Text widgets use the Jt preview only while IsJtProgram is set, which
                    // OnTreeItemSelectChanged turns on or off for each device.
                    if (IsJtProgram)
                    {
                        wp = new JtTextWidgetPreview(containerId, widget, isCreate);
                    }
                    else
                    {
                        wp = new TextWidgetPreview(containerId, widget, isCreate);
                    }
                    break;

                case MediaTypeEnum.OfficeControl:
                    wp = new DocumentWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.COLORFUL_TEXT:
                    wp = new ColorTextWidgetPreview(containerId, widget, isCreate);
                    break;
                case MediaTypeEnum.HTML:
                    wp = new HtmlWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.HDMI:
                    wp = new HdmiWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.STREAM_MEDIA:
                    wp = new StreamMediaWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.SIMPLE_RSS:
                    wp = new RssWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.COUNT_DOWNER:
                    wp = new CountdownWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.TABLE:
                    wp = new TableWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.DATABASE:
                    wp = new DataBaseWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.ANALOG_CLOCK:
                    wp = new AnalogClockWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.DIGITAL_CLOCK:
                    wp = new DigitalClockWidgetPreview(containerId, widget, isCreate);
                    break;

                case MediaTypeEnum.COUNT_TIMER:
                    wp = new TimerMediaWidgetPreview(containerId, widget, isCreate);
                    break;
                // Types without a case leave wp null, so no preview is registered and none is
                // selected.
                default:
                    break;
            }

            // 预览中间件只有在预览窗体创造了有效窗体时才加入字典管理
            if (wp != null)
            {
                PreviewManager.Instance.AddWidgetPreview(widget.Uuid.ToString(), wp);
                if (isSelect)
                {
                    wp.SetWidgetSelect(true);
                }
            }
        }

        /// <summary>
        /// Tab 0 shows the layout header, tab 1 shows the medium header, and any other index hides
        /// both. After that, the widget list in the selected tab content is refreshed.
        /// </summary>
        private void MediumTabControlChanged(object parameter)
        {
            if (SelectedTabIndex == 0)
            {
                MediumHeaderVisibility = false;
                LayoutHeaderVisibility = true;
            }
            else if (SelectedTabIndex == 1)
            {
                MediumHeaderVisibility = true;
                LayoutHeaderVisibility = false;
            }
            else
            {
                MediumHeaderVisibility = false;
                LayoutHeaderVisibility = false;
            }

            // The parameter must be the TabControl itself. If it, its selected content or that
            // content's view model is of another type, the refresh is skipped silently.
            var tab = parameter as System.Windows.Controls.TabControl;
            if (tab != null)
            {
                var tabContent = tab.SelectedContent as TabWidgetListControl;
                if (tabContent != null)
                {
                    var widgetListTabVm = tabContent.DataContext as AbsTabWidgetListControlViewModel;
                    if (widgetListTabVm != null)
                    {
                        widgetListTabVm.OnRefreshList();
                    }
                }
            }
        }

        /// <summary>
        /// 设备树当前选中的设备交给编辑器：编辑器在选中消息分发中才创建、或卸载期间已退订时，收不到那次选中
        /// （也收不到该设备的状态变化，如离线时选中、离开期间上线：编辑器尚未持有该设备时重新处理）
        /// </summary>
        public void ActivateDevice(TreeDeviceItemModel deviceItemModel) =>
            OnSelectDeviceTreeItem(deviceItemModel, deviceItemModel?.DeviceModel != _deviceModel);

        /// <summary>
        /// Ignores non-device items and devices in the Defaults or OffLine state. The switch counts
        /// as a resolution change whenever the Sn differs, even with the same width and height, and
        /// also when no device was held before.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            if (!(model is TreeDeviceItemModel dvModel))
                return;
            if (dvModel.Status == DeviceStatus.Defaults || dvModel.Status == DeviceStatus.OffLine)
            {
                return;
            }
            
            // 检查分辨率是否会变化
            bool resolutionWillChange = this._deviceModel?.Sn != dvModel.DeviceModel.Sn;
            if (resolutionWillChange)
            {
                NLogHelper.LogDebug(LogModuleType.PlayListEditViewModel, 
                    $"分辨率闪烁: 设备切换开始，从设备 {(this._deviceModel != null ? $"{this._deviceModel.Sn}({this._deviceModel.Width}x{this._deviceModel.Height})" : "null")} 切换到 {dvModel.DeviceModel.Sn}({dvModel.DeviceModel.Width}x{dvModel.DeviceModel.Height})");
                CheckIsSuperWideProgram(dvModel.DeviceModel);
            }
            
            // 如果分辨率会变化，暂时禁止自动更新，避免中间状态保存
            if (resolutionWillChange)
            {
                _suppressDeviceRelatedProgramOnSave = true;
            }
            
            // The suppression flag is cleared in finally, so an exception in the body does not
            // leave device-related saving switched off. The flag is only reset when this call set
            // it.
            try
            {
                this._deviceModel = dvModel.DeviceModel;
                RaisePropertyChanged(nameof(HasDeviceModel));
                // Devices that support protocol debugging put the editor into Jt mode and close an
                // open AI agent window; the window field itself is not cleared here.
                if (DeviceModelExtension.GetIsSupportProtocolDebugging(dvModel.DeviceModel))
                {
                    IsJT = true;
                    IsJtProgram = true;
                    
                    if (this.aiAgentWindow != null)
                    {
                        aiAgentWindow.Close();
                    }
                }
                else
                {
                    IsJT = false;
                    IsJtProgram = false;
                }

                if (DeviceModelExtension.IsHDMIInSupport(dvModel.DeviceModel))
                {
                    IsHDMIInSupport = true;
                }
                else
                {
                    IsHDMIInSupport = false;
                }

                // 设置环境媒体支持状态
                IsEnvironmentMediaSupport = DeviceModelExtension.IsEnvironmentMediaSupport(dvModel.DeviceModel);

                // 设置页时播放开关：从设备模型读取配置
                if (this._deviceModel?.SFConfig?.ConfigInfo != null)
                {
                    IsSupportPageDuration = this._deviceModel.SFConfig.ConfigInfo.PlayManager.IsSupportPageDuration;
                }
                else
                {
                    IsSupportPageDuration = false;
                }

                if (this.CurrentControl != null)
                {
                    // The open property panel gets the new device through the DeviceModel
                    // property; panels of other view-model types are left alone.
                    WidgetPropertyBaseViewModel widgetVm = this.CurrentControl.DataContext as WidgetPropertyBaseViewModel;
                    if (widgetVm != null)
                    {
                        widgetVm.OnSetDeviceModel(this.DeviceModel);
                    }
                }

                ProgramRealTimeCheck();
                SelectDefaultBottomTab();

                RaisePropertyChanged("ClearIsEnabled");
                
                // 设备切换完成后，通知 AI 水印预览
                if (resolutionWillChange)
                {
                    DeviceChangedForAiWatermarkPreview?.Invoke();
                }
            }
            finally
            {
                // 恢复设备关联节目保存逻辑
                if (resolutionWillChange)
                {
                    _suppressDeviceRelatedProgramOnSave = false;
                }
            }
        }

        #region Binding Properties
        /// <summary>
        /// The same collection instance is handed to the drop and drag handlers, so both work on
        /// the list being shown. The setter raises the change event even when the value is
        /// unchanged.
        /// </summary>
        public ObservableCollection<WidgetMediaStore> FileItems
        {
            get { return _fileItems; }
            set
            {
                _fileItems = value;
                this.MediumDropHandler.AllFileItems = _fileItems;
                this.MediumDragHandler.AllFileItems = _fileItems;
                RaisePropertyChanged("FileItems");
            }
        }
        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                // Assigning the same index raises nothing, which keeps TabSelectionChangedCommand
                // from seeing redundant notifications.
                if (_selectedTabIndex != value)
                {
                    _selectedTabIndex = value;
                    RaisePropertyChanged("SelectedTabIndex");
                }
            }
        }

        public int SelectedPropertySettingIndex
        {
            get { return _selectedPropertySettingIndex; }
            set
            {
                if (_selectedPropertySettingIndex != value)
                {
                    var oldIndex = _selectedPropertySettingIndex;
                    _selectedPropertySettingIndex = value;
                    RaisePropertyChanged("SelectedPropertySettingIndex");
                    
                    // 播放时长：tab切换时上报埋点（属性设置tab和播放时长tab）
                    if (!string.IsNullOrWhiteSpace(PlayListModel?.Name))
                    {
                        if (value == 0) // 0是属性设置tab
                        {
                            if (oldIndex != 0)
                            {
                                TrackMediaEdit(MediaTypeManagerOperationType.切换到属性tab, "", "");
                            }
                        }
                        else if (value == 1) // 1是播放时长tab
                        {
                            if (oldIndex != 1)
                            {
                                TrackMediaEdit(MediaTypeManagerOperationType.切换到时长tab, "", "");
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Binding Commands

        /// <summary>
        /// The command that will be executed when the tabselection changed
        /// </summary>
        public ICommand TabSelectionChangedCommand
        {
            get
            {
                // The command is created on first access, and every later access returns the same
                // instance; the publish commands below follow the same pattern.
                if (tabSelectionChangedCommand == null)
                {
                    tabSelectionChangedCommand = new DelegateCommand<object>(MediumTabControlChanged);
                }
                return tabSelectionChangedCommand;
            }
        }

        /// <summary>
        /// The command that will be executed when the publish button is clicked
        /// </summary>
        public ICommand PublishCommand
        {
            get
            {
                if (publishCommand == null)
                {
                    publishCommand = new DelegateCommand<object>(OnPublishCommand);
                }
                return publishCommand;
            }
        }

        /// <summary>
        /// The command that will be executed when the batch publish button is clicked
        /// </summary>
        public ICommand BatchPublishCommand
        {
            get
            {
                if (batchPublishCommand == null)
                {
                    batchPublishCommand = new DelegateCommand<object>(OnBatchPublishCommand);
                }

                return batchPublishCommand;
            }
        }

        #endregion
        public async Task OnScreenShot()
        {
            // Needs a selected page, a screenshot callback and a loaded playlist; otherwise it
            // returns at once without waiting.
            if (this.SelectedSceneListItem != null && this.ScenePageScreenShotAction != null && this.PlayListModel != null)
            {
                // The thumbnail file is named after the page Uuid and placed under the playlist's
                // thumbnail folder.
                var thumbPath = Config.CommonFolderHelper.GetThumbnailPath($"{this.SelectedSceneListItem.Uuid}.jpg", PlayListModel.Uuid);
                // 调用回调保存截图

                ScenePageScreenShotAction(thumbPath);
                // The callback runs synchronously, and then a fixed 160 ms wait passes before the
                // caller continues.
                await Task.Delay(160);
                
                NLogHelper.LogInfo(LogModuleType.PlayListEditViewModel, "ScenePageScreenShotAction task await:" + thumbPath);
            }
            
        }
        private void OnPublishCommand(object obj)
        {
            // NotLoggedIn is checked on the _deviceModel field and AuthenticationFailed on the
            // DeviceModel property. Either one opens the login flow instead of publishing.
            if (_deviceModel?.Status == DeviceStatus.NotLoggedIn || DeviceModel?.Status == DeviceStatus.AuthenticationFailed)
            {
                LoginAction?.Invoke();
                return;
            }
            if (this.PlayListModel == null)
            {
                NLogHelper.LogInfo(LogModuleType.UI_Player, "PlayListModel is null");
                return;
            }

            OnPublishCommand(this.PlayListModel);
        }

        /// <summary>
        /// Publishes to the device selected in the tree, not to _deviceModel. The order is: HTML
        /// persist gate, related-program ordering, stored relation, stored copy, Jt field sync,
        /// table limit, screenshot, StartPublish, then marks and tracking. Being async void, it
        /// catches every exception so none escapes to the caller.
        /// </summary>
        private async void OnPublishCommand(PlayListData playListData)
        {
            try
            {
            if (base.SelectedTreeItemModel == null)
            {
                return;
            }
            // 设备侧播放列表 uuid : playlist uuid = 1 : N，所以这里不再需要 Sn 的存在
            var deviceModel = base.SelectedTreeItemModel?.DeviceModel;
            if(deviceModel == null)
            {
                return;
            }

            // HTML 编辑器节目单设备发布必须先落库；落库失败或保存中均阻断，与独立发布门禁一致。
            if (!await this.EnsureHtmlEditorPersistedAsync(HtmlEditorPersistReason.Publish).ConfigureAwait(true))
            {
                return;
            }

            // The related-program view is cleared and this playlist moved to the top before the
            // stored device relation is rewritten for the device Sn.
            this.ClearRelatedProgramsAction?.Invoke();
            this.TopSelectedRelatedProgramAction?.Invoke(playListData.Uuid);
            NLogHelper.LogDebug(LogModuleType.PlayListEditViewModel, $"发布节目，更新关联关系Sn{deviceModel.Sn}, Uuid={playListData.Uuid}");
            NormalSingleton<PlayListService>.Instance.UpdateDeviceRelatedProgram(deviceModel.Sn, playListData.Uuid, 0);
            // The stored copy is preferred over the in-memory one for the limit check, publishing
            // and tracking; the in-memory one is used only when none is stored.
            var dbModel = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListData.Uuid);
            // Fields are synced both ways: JTProgramId comes from the stored copy, while the
            // partial-update flags go from the edited playlist into the stored copy that gets
            // published.
            if (playListData is Brireria.Core.Program.Models.JtPlayListData jtModel)
            {
                if(dbModel is Brireria.Core.Program.Models.JtPlayListData jtDbModel)
                {
                    jtModel.JTProgramId = jtDbModel.JTProgramId;
                    jtDbModel.IsPartialUpdate = jtModel.IsPartialUpdate;
                    jtDbModel.PartialUpdateID = jtModel.PartialUpdateID;
                }
            }
            // An over-limit table blocks publishing before any screenshot or transaction is
            // created, and a failure result is shown with the argument 3.
            var sResult = ProgramCheckManager.HasTableOverLimit(dbModel ?? playListData);
            if (sResult)
            {
                NLogHelper.LogWarn(LogModuleType.UI_Player, $"[TableOverLimit] 发布被拦截：节目含超限表格 playlist={playListData.Uuid} name={playListData.Name}");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_TableSizeExceeded"), ResultType.Failed, 3);
                return;
            }
            // Awaiting the screenshot with ConfigureAwait(true) resumes on the UI thread, which
            // the property and button updates after it need.
            await OnScreenShot().ConfigureAwait(true);
            // Each publish gets its own transaction id.
            var transactionId = Guid.NewGuid().ToString();
            Brireria.Core.Program.Publish.Publish.StartPublish(deviceModel, dbModel ?? playListData , transactionId);

            this.AiResize.OnPublished();

            //发布后：pending → published（角标 ↑角标，抽屉/节目列表仍保留）
            AiBeautifyMarkHelper.TryMarkAllAfterSaveOrPublish(playListData.Uuid);
            RefreshAiCapsuleMode();

            //上报发布时使用到的媒体类型
            TrackPublishMediaType(dbModel ?? playListData);

            NLogHelper.LogInfo(LogModuleType.UI_Player, $"------------------------------------------{dbModel?.SceneItems.FirstOrDefault()?.Page.Name} = {playListData?.SceneItems.FirstOrDefault()?.Page.Name} ");
            // Once publishing has started, the error flag is cleared and both publish buttons are
            // disabled; nothing in this method enables them again.
            this.IsExsitPublishError = false;
            this.IsPublishButtonEnabled = false;
            this.IsBatchPublishButtonEnabled = false;
            }
            catch (Exception ex)
            {
                // The message names the HTML gate, but this catch handles any exception raised
                // anywhere in the publish chain.
                NLogHelper.LogError(LogModuleType.UI_Player, $"HTML 编辑器单设备发布门禁异常", ex);
            }
        }
    }
}
