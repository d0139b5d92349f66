/*
 * Keeps the editor's container data and the qt preview objects in step for z-order swaps, position
 * swaps in the container collection and layout edits of the selected container. It also starts a
 * program preview: it first persists the HTML editor, then rasterizes a JSON copy of the playlist
 * on a worker thread and hands it to the preview launcher. It publishes partial updates for
 * JtPlayListData after a dialog. It shows or hides the resolution-mismatch tip when the device or
 * its reported resolution changes. IsPreviewLoading gates the preview command while a preview is
 * starting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.Helper;
using brireria.Core.Device.Model.Device;


namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, Interfaces.IPlayListCanvasHost, Interfaces.IAiOverlayHost, Program.AiBeautify.Editor.IAiBeautifyPageDurationSource
    {
        public event Action<PlayListData> ProgramChanged;

        /// <summary>
        /// Swaps newWC with the container currently holding each listed z value in turn, so newWC's
        /// z travels through the list. Example: newWC has 5, the list is [2,3], A has 2 and B has
        /// 3. After the first swap newWC has 2 and A has 5. After the second, newWC has 3 and B has
        /// 2. No collection is passed to ExchangeZOrder, so positions are not swapped here; the
        /// final reorder by ZOrder does that instead.
        /// </summary>
        static void ExchangeZOrderList(List<int> zOrderListTemp, WidgetContainerData newWC, ObservableCollection<WidgetContainerData> widgetContainerDatas)
        {
            foreach (var zOrder in zOrderListTemp)
            {
                var data = widgetContainerDatas.FirstOrDefault(i => i.ZOrder == zOrder);
                if (data != null)
                {
                    ExchangeZOrder(data, newWC);
                }
            }

            widgetContainerDatas.Sort(x => x.ZOrder);
        }

        /// <summary>
        /// The tuple assignment swaps the two z values in one step. The matching preview widgets
        /// then get their new z, and a missing preview is skipped by the null-conditional call. The
        /// positions in the collection are only swapped when a collection is supplied.
        /// </summary>
        static void ExchangeZOrder(WidgetContainerData oldWC,
            WidgetContainerData newWC, ObservableCollection<WidgetContainerData> containers = null)
        {
            (newWC.ZOrder, oldWC.ZOrder) = (oldWC.ZOrder, newWC.ZOrder);
            qt.PreviewManager.Instance.GetContainerPreview(oldWC.Uuid.ToString())?.SetWidgetZ(oldWC.ZOrder);
            qt.PreviewManager.Instance.GetContainerPreview(newWC.Uuid.ToString())?.SetWidgetZ(newWC.ZOrder);
            if (containers == null) return;
            ExchangeContainerPosition(oldWC, newWC, containers);
        }

        /// <summary>
        /// Swaps two elements of an ObservableCollection with two Move calls instead of index
        /// assignment, so each step raises a Move notification. It returns early with a debug log
        /// when an argument is null, when either container is not in the collection, or when both
        /// are the same element.
        /// </summary>
        static void ExchangeContainerPosition(WidgetContainerData container1, WidgetContainerData container2, ObservableCollection<WidgetContainerData> containers)
        {
            if (container1 == null || container2 == null || containers == null)
            {
                NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"交换容器位置失败: 参数为空 - container1={container1 != null}, container2={container2 != null}, containers={containers != null}");
                return;
            }

            var index1 = containers.IndexOf(container1);
            var index2 = containers.IndexOf(container2);
            
            if (index1 == -1 || index2 == -1)
            {
                NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"交换容器位置失败: 容器不在集合中 - index1={index1}, index2={index2}, container1.Uuid={container1.Uuid}, container2.Uuid={container2.Uuid}");
                return;
            }

            if (index1 == index2)
            {
                NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"交换容器位置取消: 同一元素无需交换 - index={index1}, container.Uuid={container1.Uuid}");
                return;
            }

            var originalCount = containers.Count;
            NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"开始交换容器位置: index1={index1}, index2={index2}, count={originalCount}, container1.Uuid={container1.Uuid}, container2.Uuid={container2.Uuid}");
            
            try
            {
                // 交换两个元素：移动较大索引的元素到较小索引，然后再移动较小索引的元素到较大索引
                if (index1 > index2)
                {
                    // 验证第一次 Move 的参数
                    if (index1 >= containers.Count || index2 >= containers.Count || containers.Count != originalCount)
                    {
                        NLogHelper.LogInfo(LogModuleType.ProgramEdit, $"交换容器位置失败: 第一次 Move 前检查失败 - index1={index1}, index2={index2}, currentCount={containers.Count}, originalCount={originalCount}");
                        return;
                    }
                    
                    // Example with index1=4 and index2=1: Move(4,1) puts container1 at 1 and
                    // shifts the old items 1..3 to 2..4, so container2 is now at 2. That is why
                    // the second Move starts from index2+1.
                    containers.Move(index1, index2);
                    NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"第一次 Move 完成: ({index1} -> {index2})");
                    
                    // 验证第二次 Move 的参数
                    if (index1 >= containers.Count || containers.Count != originalCount)
                    {
                        NLogHelper.LogInfo(LogModuleType.ProgramEdit, $"交换容器位置失败: 第二次 Move 前检查失败 - index1={index1}, currentCount={containers.Count}, originalCount={originalCount}");
                        return;
                    }
                    
                    // This moves container2 from index2+1 to index1. In the example it goes from 2
                    // to 4, and the items in between end up back in their original order.
                    containers.Move(index2 + 1, index1);
                    NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"第二次 Move 完成: ({index2 + 1} -> {index1}), 交换成功");
                }
                else // index1 < index2
                {
                    // 验证第一次 Move 的参数
                    if (index2 >= containers.Count || index1 >= containers.Count || containers.Count != originalCount)
                    {
                        NLogHelper.LogInfo(LogModuleType.ProgramEdit, $"交换容器位置失败: 第一次 Move 前检查失败 - index1={index1}, index2={index2}, currentCount={containers.Count}, originalCount={originalCount}");
                        return;
                    }
                    
                    // This is the mirror case, for example index1=1 and index2=4: container2 moves
                    // to 1 and container1 shifts to 2, which is index1+1.
                    containers.Move(index2, index1);
                    NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"第一次 Move 完成: ({index2} -> {index1})");
                    
                    // 验证第二次 Move 的参数
                    if (index2 >= containers.Count || containers.Count != originalCount)
                    {
                        NLogHelper.LogInfo(LogModuleType.ProgramEdit, $"交换容器位置失败: 第二次 Move 前检查失败 - index2={index2}, currentCount={containers.Count}, originalCount={originalCount}");
                        return;
                    }
                    
                    // This moves container1 from index1+1 to index2, which completes the swap.
                    containers.Move(index1 + 1, index2);
                    NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"第二次 Move 完成: ({index1 + 1} -> {index2}), 交换成功");
                }
            }
            catch (ArgumentOutOfRangeException ex)
            {
                NLogHelper.LogError(LogModuleType.ProgramEdit, $"交换容器位置时索引越界: index1={index1}, index2={index2}, count={containers.Count}", ex);
                // 异常不再向上抛出，避免影响主流程
            }
        }

        /// <summary>
        /// Appends the ZOrder of each non-null container on the scene's page, in page order, to the
        /// caller's list. The list is not cleared first, so values add to whatever it already
        /// holds.
        /// </summary>
        static void GetZOrderList(List<int> zOrderList, SceneData sceneData)
        {
            foreach (var container in sceneData.Page.WidgetContainers)
            {
                if (container == null)
                    continue;
                zOrderList.Add(container.ZOrder);
            }
        }

        /// <summary>
        /// A value of -1 means "leave this field unchanged", so -1 itself can never be written as a
        /// coordinate or size through this method. Nothing happens when no container is selected.
        /// </summary>
        void SetSelectWidgetContainerLayout(int x = -1, int y = -1, int width = -1, int height = -1)
        {
            if (ContainerSelected == null)
            {
                return;
            }

            var containerPreview = qt.PreviewManager.Instance.GetContainerPreview(ContainerSelected.Uuid.ToString());

            if (x != -1)
            {
                // Layout values are stored as strings on the data model. Each is mirrored to the
                // preview widget at once, when one exists.
                ContainerSelected.Layout.x = x.ToString();
                containerPreview?.SetWidgetX(x);
            }

            if (y != -1)
            {
                ContainerSelected.Layout.y = y.ToString();
                containerPreview?.SetWidgetY(y);
            }

            if (width != -1)
            {
                ContainerSelected.Layout.width = width.ToString();
                containerPreview?.SetWidgetWidth(width);
            }

            if (height != -1)
            {
                ContainerSelected.Layout.height = height.ToString();
                containerPreview?.SetWidgetHeight(height);
            }

            SaveData(true, false);

            var layout = new qt.WidgetLayout();

            // All four fields are read back from the stored strings, including the ones not passed
            // in. Each is parsed as a float and truncated, for example "12.7" becomes 12.
            layout.X = (int)Convert.ToSingle(ContainerSelected.Layout.x);
            layout.Y = (int)Convert.ToSingle(ContainerSelected.Layout.y);
            layout.Width = (int)Convert.ToSingle(ContainerSelected.Layout.width);
            layout.Height = (int)Convert.ToSingle(ContainerSelected.Layout.height);

            // Pressed and Released are the same layout, so the change is reported through the same
            // path as a finished drag that did not move.
            OnDragInfoChanged(new qt.DragInfoChangedResult() { Id = ContainerSelected.Uuid.ToString(), Released = layout, Pressed = layout });
        }

        public ICommand ProgramPreviewCommand
        {
            get
            {
                // The command is created once and reused. It cannot execute while IsPreviewLoading
                // is true.
                _programPreviewCommand ??= new DelegateCommand<object>(OnProgramProgramPreviewCommand, _ => !IsPreviewLoading);
                return _programPreviewCommand;
            }
        }

        public bool IsPreviewLoading
        {
            get => _isPreviewLoading;
            set
            {
                // Only a real change of the flag notifies the UI. It then refreshes
                // PreviewingIsEnabled and asks the command to re-query CanExecute, so the button
                // greys out and comes back with the flag.
                if (SetProperty(ref _isPreviewLoading, value))
                {
                    RaisePropertyChanged(nameof(PreviewingIsEnabled));
                    _programPreviewCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /*
         *弹出预览对话框
         */
        private async void OnProgramProgramPreviewCommand(object obj)
        {
            if (playListModel == null || SelectedSceneListItem == null)
            {
                return;
            }

            // This re-checks the flag inside the handler, so a second invocation is ignored even
            // if CanExecute has not yet been re-queried.
            if (IsPreviewLoading)
            {
                return;
            }

            TrackProgramManagement(ProgramManagementOperationType.ProgramAction, playListModel.Name, true);


            IsPreviewLoading = true;

            // The model, device and page index are captured before any await. The preview and the
            // log messages then use the values from the moment the command ran, even if the fields
            // change during the awaits.
            var model = playListModel;
            var device = DeviceModel;
            var pageIndex = _selectSceneIndex;

            try
            {
                // ConfigureAwait(true) returns to the captured context, so the flag and properties
                // set afterwards change on the UI thread. A failed persist only logs a warning,
                // and the preview still runs on the current model.
                var persisted = await EnsureHtmlEditorPersistedForExportAsync(CancellationToken.None)
                    .ConfigureAwait(true);
                if (!persisted)
                {
                    NLogHelper.LogWarn(LogModuleType.Program,
                        $"手动预览前置落图失败，按原稿预览 program={model.Name} pageIndex={pageIndex}");
                }

                // Rasterizing and starting the preview run on a thread-pool thread. An exception
                // thrown there surfaces at this await and is logged by the catch below.
                await Task.Run(() =>
                {
                    var snapshot = PreviewEnsureRasterized(model);
                    Core.Program.Publish.Preview.TryStartOrActivatePreview(snapshot, device, pageIndex);
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program,
                    $"手动预览启动失败 program={model?.Name} pageIndex={pageIndex} deviceSn={device?.Sn}", ex);
            }
            finally
            {
                // The flag is cleared on success, on failure and on the early persist warning
                // alike, so the command always becomes usable again.
                IsPreviewLoading = false;
            }
        }

        /// <summary>
        /// The playlist goes through JSON because the rasterizer works on a JSON string. The result
        /// is a separate deserialized object, so the model being edited is not altered. A null
        /// result or any exception falls back to the unrasterized model.
        /// </summary>
        private PlayListData PreviewEnsureRasterized(PlayListData model)
        {
            try
            {
                var rasterizer = new AiBeautifyRasterizer();
                var modelJson = JsonConvert.SerializeObject(model);
                var rasterizedJson = rasterizer.RasterizePlayListJson(modelJson, CancellationToken.None);
                return JsonConvert.DeserializeObject<PlayListData>(rasterizedJson) ?? model;
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(LogModuleType.Program,
                    $"手动预览 Rasterize 失败回退原稿预览 program={model.Name} err={ex.Message}");
                return model;
            }
        }

        /// <summary>
        /// The setter discards its value. The property only reflects the negation of
        /// IsPreviewLoading and is refreshed when that flag changes.
        /// </summary>
        public bool PreviewingIsEnabled
        {
            get => !IsPreviewLoading;
            set
            {
            }
        }

        public bool IsJT
        {
            get => _isJT;
            set
            {
                SetProperty(ref _isJT, value);
            }
        }

        public ICommand PartialUpdateCommand
        {
            get
            {
                _partialUpdateCommand ??= new DelegateCommand<object>(OnPartialUpdateCommand);
                return _partialUpdateCommand;
            }

        }

        /// <summary>
        /// 局部更新
        /// </summary>
        void OnPartialUpdateCommand(object obj)
        {
            // For a device that is not logged in or is offline, only LoginAction runs and no
            // dialog opens.
            if (_deviceModel.Status == DeviceStatus.Unlogin || DeviceModel.Status == DeviceStatus.Offline)
            {
                LoginAction?.Invoke();
                return;
            }
            View.PartialUpdate.PartialUpdateView view = new View.PartialUpdate.PartialUpdateView();
            // The dialog opens only if its DataContext is a PartialUpdateViewModel. Closing it
            // with anything but true does nothing.
            if (view.DataContext is PartialUpdate.PartialUpdateViewModel partialUpdateViewModel)
            {
                if (view.ShowDialog() == true)
                {
                    if (PlayListModel != null)
                    {
                        // Only JtPlayListData is published here; any other playlist type is
                        // ignored. The flags are set on a copy, so the playlist in the editor
                        // keeps IsPartialUpdate unset.
                        if (PlayListModel is JtPlayListData jtPlayListData)
                        {
                            var playListDataModel = iJsonConvert.CopyObject<JtPlayListData>(jtPlayListData);
                            playListDataModel.IsPartialUpdate = true;
                            // PartialUpdateID takes the number returned by GetCheckedCount from
                            // the dialog's view model.
                            playListDataModel.PartialUpdateID = partialUpdateViewModel.GetCheckedCount();
                            OnPublishCommand(playListDataModel);
                        }
                    }
                }
            }
        }

        public bool IsShowResolutionTip
        {
            get { return _isShowResolutionTip; }
            set {
                // The change is logged before SetProperty, and only when the value actually
                // differs.
                if( _isShowResolutionTip != value)
                {
                    NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"分辨率闪烁: IsShowResolutionTip 状态变化，从 {_isShowResolutionTip} 变为 {value}");
                }
                SetProperty(ref _isShowResolutionTip, value);
            }
        }

        /// <summary>
        /// The tip is shown when width or height differ and ImportTaskStatus is 0. For example, a
        /// device at 1920x1080 with a playlist at 1920x1200 and status 0 shows it; the same sizes
        /// with any other status hide it. When the device or the playlist is null, the method
        /// returns early and leaves the current tip state unchanged.
        /// </summary>
        public void CheckResolutionIsAdaptive(brireria.Core.Device.Model.Device.DeviceModel deviceModel, PlayListData playListData = null)
        {
            // An explicit playListData argument takes precedence over the current PlayListModel.
            var playList = playListData ?? PlayListModel;
            NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"分辨率闪烁: 开始检查分辨率，DeviceModel={(deviceModel != null ? $"{deviceModel.Sn}({deviceModel.Width}x{deviceModel.Height})" : "null")}，使用的节目数据={(playList != null ? $"{playList.Uuid}({playList.Width}x{playList.Height})" : "null")}，传入的playListData={(playListData != null ? $"{playListData.Uuid}({playListData.Width}x{playListData.Height})" : "null")}，当前PlayListModel={(PlayListModel != null ? $"{PlayListModel.Uuid}({PlayListModel.Width}x{PlayListModel.Height})" : "null")}");
            if (deviceModel == null || playList == null)
            {
                NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"分辨率闪烁: CheckResolutionIsAdaptive DeviceModel or playList is null，DeviceModel={deviceModel != null}，playList={playList != null}");
                return;
            } 
            var resolutionMismatch = deviceModel.Width != playList.Width || deviceModel.Height != playList.Height;
            var canshow = resolutionMismatch && playList.ImportTaskStatus == 0;
            NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"分辨率闪烁: CheckResolutionIsAdaptive 结果 resolutionMismatch={resolutionMismatch}(设备:{deviceModel.Width}x{deviceModel.Height}，节目:{playList.Width}x{playList.Height})，ImportTaskStatus={playList.ImportTaskStatus}，canShow={canshow}");
            CanvasBlankDiagLog.Info(
                LogModuleType.ProgramEdit,
                $"CheckResolution result mismatch={resolutionMismatch} canShow={canshow} " +
                $"device={deviceModel.Sn} {deviceModel.Width}x{deviceModel.Height} " +
                $"playList={playList.Uuid} {playList.Width}x{playList.Height} " +
                $"currentPlayList={PlayListModel?.Uuid ?? "-"} argPlayList={(playListData != null ? playListData.Uuid : "null")}");
            IsShowResolutionTip = canshow;

            NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"分辨率闪烁: 分辨率检查完成，IsShowResolutionTip={IsShowResolutionTip}");
        }

        private void OnDeviceScreenResolutionChanged(object sender, global::Base.MessageCenter.MessageEventArgs message)
        {
            // Messages of other types are ignored.
            if (message.Data is not Config.Messages.DeviceResolutionChangedMessage deviceMessage)
            {
                return;
            }

            NLogHelper.LogDebug(LogModuleType.ProgramEdit,
                $"分辨率提示刷新: 收到设备分辨率变更消息 sn={deviceMessage.Sn} size={deviceMessage.Width}x{deviceMessage.Height} 当前设备={_deviceModel?.Sn ?? "null"}");

            if (_deviceModel == null || PlayListModel == null)
            {
                return;
            }

            // The serial numbers are compared with an exact ordinal match. The message's own width
            // and height are only logged; the check reads the size held on _deviceModel.
            if (!string.Equals(_deviceModel.Sn, deviceMessage.Sn, StringComparison.Ordinal))
            {
                return;
            }

            NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"分辨率提示刷新: 命中当前设备，执行 CheckResolutionIsAdaptive sn={_deviceModel.Sn}");
            CheckResolutionIsAdaptive(_deviceModel, PlayListModel);
        }

        public ICommand CloseResolutionTip
        {
            get
            {
                // Each read of the property builds a new command whose CanExecute always returns
                // true. It only hides the tip, and the next resolution check can show it again.
                return new DelegateCommand<object>(res =>
                {
                    NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"分辨率闪烁: 用户关闭分辨率提示，PlayListModel={(PlayListModel == null ? "null" : PlayListModel.Uuid)}");
                    IsShowResolutionTip = false;
                }, arg =>
                {
                    return true;
                });
            }
        }
    }
}
