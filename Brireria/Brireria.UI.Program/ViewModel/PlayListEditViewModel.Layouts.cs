/*
 * Supplies the playlist editor's layout templates and handles program-switch loading. Built-in
 * grid presets are rebuilt in memory. User templates are read from the file at
 * CommonFolderHelper.LayoutBorderPath and written back to it whole, and each addition or removal
 * is reported through AddLayoutBorderAction with true or false. Saving a template asks for a name
 * in a modal prompt, then turns the selected scene's widget containers into percentage rectangles.
 * Publish-check messages mark missing media on the selected container, and LoadParams numbers each
 * switch with _programLoadSequence so that only the newest request clears the flags set around the
 * debounced LoadParamsAsync.
 */
using Base.MessageCenter;
using Brireria.Base.Utils.Helper;
using Config;
using Brireria.Base.Log;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.ProgramCheck;
using Brireria.Core.Program.ProgramCheck.Models;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Brireria.UI.Program.ViewModel
{
    /// <summary>
    /// 节目单编辑界面
    /// </summary>
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// 初始节目单编辑右边预设布局宫格
        /// </summary>
        private void InitDefalutLayoutBorder()
        {
            // Clearing first stops repeated calls from duplicating presets. The nine entries that
            // follow are, in order: no regions, full screen, two columns, two rows, three columns,
            // three rows, a 2x2 grid, four columns and four rows, all in percent of the page.
            DefautLayoutBorders.Clear();
            // The empty list gives a preset with no regions at all.
            DefautLayoutBorders.Add(new LayoutBorderModel { LayoutBorders = new List<LayoutBorder>()
            {
            }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel { LayoutBorders = new List<LayoutBorder>()
            {
                new LayoutBorder(){ PercentX = 0, PercentY = 0, PercentHeight = 100, PercentWidth = 100 },
            }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel
            {
                LayoutBorders = new List<LayoutBorder>()
                {
                    new LayoutBorder(){ PercentX = 0, PercentY = 0, PercentHeight = 100, PercentWidth = 50 },
                    new LayoutBorder(){ PercentX = 50, PercentY = 0, PercentHeight = 100, PercentWidth = 50 }
                }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel
            {
                LayoutBorders = new List<LayoutBorder>()
                {
                    new LayoutBorder(){ PercentX = 0, PercentY = 0, PercentHeight = 50, PercentWidth = 100 },
                    new LayoutBorder(){ PercentX = 0, PercentY = 50, PercentHeight = 50, PercentWidth = 100 }
                }
            });
            // Thirds are rounded to 33.33 and 66.67, so the middle region ends at 66.66 and leaves
            // a 0.01 gap before the third region, which still ends at exactly 100.
            DefautLayoutBorders.Add(new LayoutBorderModel
            {
                LayoutBorders = new List<LayoutBorder>()
                {
                    new LayoutBorder(){ PercentX = 0, PercentY = 0, PercentHeight = 100, PercentWidth = 33.33 },
                    new LayoutBorder(){ PercentX = 33.33, PercentY = 0, PercentHeight = 100, PercentWidth = 33.33 },
                    new LayoutBorder(){ PercentX = 66.67, PercentY = 0, PercentHeight = 100, PercentWidth = 33.33 }
                }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel
            {
                LayoutBorders = new List<LayoutBorder>()
                {
                    new LayoutBorder(){ PercentX = 0, PercentY = 0, PercentHeight = 33.33, PercentWidth = 100 },
                    new LayoutBorder(){ PercentX = 0, PercentY = 33.33, PercentHeight = 33.33, PercentWidth = 100 },
                    new LayoutBorder(){ PercentX = 0, PercentY = 66.67, PercentHeight = 33.33, PercentWidth = 100 }
                }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel
            {
                LayoutBorders = new List<LayoutBorder>()
                {
                    new LayoutBorder(){ PercentX = 0, PercentY = 0, PercentHeight = 50, PercentWidth = 50 },
                    new LayoutBorder(){ PercentX = 50, PercentY = 0, PercentHeight = 50, PercentWidth = 50 },
                    new LayoutBorder(){ PercentX = 0, PercentY = 50, PercentHeight = 50, PercentWidth = 50 },
                    new LayoutBorder(){ PercentX = 50, PercentY = 50, PercentHeight = 50, PercentWidth = 50 }
                }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel
            {
                LayoutBorders = new List<LayoutBorder>()
                {
                    new LayoutBorder(){ PercentX = 0, PercentY = 0, PercentHeight = 100, PercentWidth = 25 },
                    new LayoutBorder(){ PercentX = 25, PercentY = 0, PercentHeight = 100, PercentWidth = 25 },
                    new LayoutBorder(){ PercentX = 50, PercentY = 0, PercentHeight = 100, PercentWidth = 25 },
                    new LayoutBorder(){ PercentX = 75, PercentY = 0, PercentHeight = 100, PercentWidth = 25 }
                }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel
            {
                LayoutBorders = new List<LayoutBorder>()
                {
                    new LayoutBorder(){ PercentX = 0, PercentY = 0, PercentHeight = 25, PercentWidth = 100 },
                    new LayoutBorder(){ PercentX = 0, PercentY = 25, PercentHeight = 25, PercentWidth = 100 },
                    new LayoutBorder(){ PercentX = 0, PercentY = 50, PercentHeight = 25, PercentWidth = 100 },
                    new LayoutBorder(){ PercentX = 0, PercentY = 75, PercentHeight = 25, PercentWidth = 100 }
                }
            });
        }

        /// <summary>
        /// 获取自定义布局
        /// </summary>
        public void InitCustomLayoutBorder()
        {
            // A fresh collection is created before the file check. A missing file therefore leaves
            // an empty custom list, and earlier entries are dropped without a removal notice.
            CustomLayoutBorders = new();
            var file = CommonFolderHelper.LayoutBorderPath;
            if (!File.Exists(file))
                return;
            // The first delegate reads the file and parses the JSON; the second receives that
            // result and fills the collection. A whitespace-only file yields null, so nothing is
            // added.
            TaskAsyncHelper.Run(() =>
            {
                var json = File.ReadAllText(file);
                if (string.IsNullOrWhiteSpace(json))
                    return null;
                return iJsonConvert.DeserializeObject<List<LayoutBorderModel>>(json);
            },
            (res) =>
            {
                if (res != null)
                {
                    CustomLayoutBorders.TryAddAll(res);
                    // Each loaded template is announced with true, the same signal
                    // AddToLayoutBorders uses for a newly saved one.
                    foreach (var item in res)
                        AddLayoutBorderAction?.Invoke(item, true);
                }
            },false);
        }

        /// <summary>
        /// 保存母版
        /// </summary>
        /// <param name="data"></param>
        public void AddToLayoutBorders(SceneData data)
        {
            // Nothing is saved without a loaded program and a scene with at least one widget
            // container. The name prompt only appears after this check passes.
            if (PlayListModel == null || data?.Page.WidgetContainers is not { Count: > 0 })
                return;
            string name = SetLayoutName();
            // An empty name means the prompt was not confirmed with Yes, so the save is abandoned.
            if (string.IsNullOrWhiteSpace(name))
                return;

            double pageWidth = PlayListModel.Width;
            double pageHeight = PlayListModel.Height;

            var borders = data.Page.WidgetContainers.Select(item =>
            {
                // Only the width string is checked for a percent sign. When it has one, all four
                // numbers are taken as percentages already.
                if (item.Layout.width.Contains('%'))
                    return new LayoutBorder
                    {
                        PercentWidth = item.Layout.widthNum,
                        PercentHeight = item.Layout.heightNum,
                        PercentX = item.Layout.xNum,
                        PercentY = item.Layout.yNum
                    };
                // Pixel values are scaled by the program size. On a 1920x1080 program, a container
                // at x 960 with width 960 becomes PercentX 50 and PercentWidth 50.
                return new LayoutBorder
                {
                    PercentWidth = item.Layout.widthNum / pageWidth * 100,
                    PercentHeight = item.Layout.heightNum / pageHeight * 100,
                    PercentX = item.Layout.xNum / pageWidth * 100,
                    PercentY = item.Layout.yNum / pageHeight * 100,
                };
            }).ToList();
            var layoutBorderModel = new LayoutBorderModel { Name = name, LayoutBorders = borders };
            CustomLayoutBorders.Add(layoutBorderModel);
            AddLayoutBorderAction?.Invoke(layoutBorderModel, true);
            // The whole custom list is serialized and overwrites the file, so after a save the
            // file matches the in-memory list.
            File.WriteAllText(CommonFolderHelper.LayoutBorderPath, iJsonConvert.SerializeObject(CustomLayoutBorders));
        }

        /// <summary>
        /// 获取母版布局名称
        /// </summary>
        private static string SetLayoutName()
        {
            // The suggested name is the localized template word followed by the current time. For
            // example, a save at 14:05:09 gets a 14-digit suffix ending in 140509.
            string name = $"{ResourceDictionaryManager.GetResource("PlayList_Module", "模板")}{DateTime.Now:yyyyMMddHHmmss}";
            string resName = string.Empty;
            // The prompt takes the main window as its owner and takes that window's current size.
            var prompt = new GeneralPromptBox()
            {
                Owner = System.Windows.Application.Current.MainWindow,
                ResizeMode = ResizeMode.CanResize,
                Width = System.Windows.Application.Current.MainWindow.ActualWidth,
                Height = System.Windows.Application.Current.MainWindow.ActualHeight
            };
            var vm = prompt.DataContext as GeneralPromptBoxViewModel;
            // If the prompt has no GeneralPromptBoxViewModel, no callback is attached and the
            // method returns an empty name.
            if (vm != null)
            {
                vm.Title = ResourceDictionaryManager.GetResource("Text_Savet_Layout", "保存布局");
                vm.SecondTitle = ResourceDictionaryManager.GetResource("PlayList_LayoutName", "布局名称");
                vm.SecondHeadVisibility = true;
                vm.TextBoxText = name;
                // Only Yes produces a name. No clears it, and Cancel or Show leave it empty, so
                // every outcome other than Yes makes the caller abort.
                vm.CallBack = (res) =>
                {
                    switch (res)
                    {
                        case GeneralPromptBoxResultType.Yes:
                            resName = vm.TextBoxText;
                            break;
                        case GeneralPromptBoxResultType.No:
                            resName = string.Empty;
                            break;
                        case GeneralPromptBoxResultType.Cancel:
                        case GeneralPromptBoxResultType.Show:
                        default:
                            break;
                    }
                };
            }
            // ShowDialog blocks until the prompt closes, so resName is read only after any
            // callback the prompt fired while it was open.
            prompt.ShowDialog();
            return resName;
        }

        /// <summary>
        /// 删除自定义布局
        /// </summary>
        /// <param name="name"></param>
        public void DeleteFromLayoutBorders(string name)
        {
            if (CustomLayoutBorders.Count == 0)
                return;
            if (string.IsNullOrWhiteSpace(name))
                return;
            bool has = false;
            LayoutBorderModel model = null;
            // Only the first template whose name matches exactly (case-sensitive) is removed;
            // later duplicates stay.
            for (int i = 0; i < CustomLayoutBorders.Count; i++)
            {
                if (CustomLayoutBorders[i].Name.Equals(name))
                {
                    model = CustomLayoutBorders[i];
                    CustomLayoutBorders.RemoveAt(i);
                    has = true;
                    break;
                }
            }
            NLogHelper.LogInfo(LogModuleType.Program, $"删除自定义布局 name={name} count={CustomLayoutBorders.Count} matched={has}");
            // With no match there is no removal notice and no file rewrite, so the file is left
            // untouched.
            if (!has)
                return;
            // false tells AddLayoutBorderAction to drop the template, and the rewritten file then
            // no longer contains it.
            AddLayoutBorderAction?.Invoke(model, false);
            File.WriteAllText(CommonFolderHelper.LayoutBorderPath, iJsonConvert.SerializeObject(CustomLayoutBorders));
        }

        /// <summary>
        /// 边框绘制命令
        /// </summary>
        public ICommand BorderDrawCommand { get; set; }

        /// <summary>
        /// 边框绘制加载回调
        /// </summary>
        /// <param name="obj"></param>
        public void OnBorderDraw(object obj)
        {
            // The currently selected scene is the template source. AfterLayoutBorderAction runs
            // even when the save was abandoned for lack of containers or a name.
            AddToLayoutBorders(SelectedSceneListItem);
            AfterLayoutBorderAction?.Invoke();
        }

        /// <summary>
        /// 订阅事件
        /// </summary>
        public void SubscribeEvent()
        {
            // Publish-check results arrive as message data and are handled at DataBind dispatcher
            // priority.
            MessageCenter.Instance.Subscribe("PublishCheckMessage", OnCheckedWidgetContainerAction, false, DispatcherPriority.DataBind);
        }
        private void OnCheckedWidgetContainerAction(object sender, MessageEventArgs message)
        {
            // Messages with any other payload are ignored, and only FileExceptionError entries are
            // passed on.
            if (message.Data is not ObservableCollection<PageErrorData> pageErrorData)
                return;
            foreach (var page in pageErrorData)
            {
                foreach (var containerError in page.Errors
                    .Where(x => x.PublishErrorType is PublishErrorType.FileExceptionError))
                {
                    UpdateContainerErrorData(containerError);
                }
            }
        }
        private void UpdateContainerErrorData(ErrorContent errorInfo)
        {
            // isErrorRelated stays false while widgets and file items are updated, and is set back
            // to true once all matching entries are processed.
            isErrorRelated = false;
            // Only errors for the currently selected container are applied. With no selection, the
            // widget lookup finds nothing.
            foreach (var widgetErrorInfo in errorInfo.ErrorDataLists.Where(y => y.WidgetContainerUuid == ContainerSelected?.Uuid))
            {
                var widgetData = ContainerSelected?.Contents.Widgets.Where(t => t.Uuid == widgetErrorInfo.WidgetUuid).FirstOrDefault();
                if (widgetData != null)
                {
                    widgetData.ShowPic = "/Brireria;component/Images/Program/DeleteMedia.png";
                    // 修复设备勾选: 因为UI.Cloud加载设备状态和UI.Program场景状态都是检查缓存文件，当缓存文件存在只更新节目状态(修复需求9)，不存在才更新节目和下载状态(修复app重启检查报错后，ui.cloud重新下载被删除文件导致的报错)，所以这里需要更新节目状态
                    var mediaInfo = FileItems.FirstOrDefault(n => n.FilePath == widgetErrorInfo.FilePath);
                    // File items are reset only when the listed path is really absent on disk. An
                    // error for a file that has since reappeared leaves its flags intact.
                    if (mediaInfo is not null && !File.Exists(mediaInfo.FilePath))
                    {
                        mediaInfo.IsExist = false;
                        mediaInfo.IsProcessed = false;
                        mediaInfo.IsLoadcompleted = false;
                        mediaInfo.IsVisDurationTime = false;
                    }
                }
            }
            isErrorRelated = true;
        }

        /// <summary>
        /// A load is stale once a newer LoadParams call has incremented _programLoadSequence past
        /// the number this load took.
        /// </summary>
        private static bool IsStaleProgramLoad(int requestSequence, int currentSequence) => requestSequence != currentSequence;

        private SceneData ResolveThumbnailCaptureScene(int targetIndex, out int captureIndex)
        {
            // Chooses which scene to snapshot for a thumbnail: when switching away from a valid
            // current page, that page is captured; otherwise the target itself is. With five
            // scenes, _selectSceneIndex 1 and target 3 give captureIndex 1, and target 1 with
            // current 1 also gives 1.
            captureIndex = targetIndex;
            if (PlayListModel?.SceneItems == null || PlayListModel.SceneItems.Count == 0)
                return SelectedSceneListItem;

            if (targetIndex != _selectSceneIndex &&
                _selectSceneIndex >= 0 &&
                _selectSceneIndex < PlayListModel.SceneItems.Count)
            {
                captureIndex = _selectSceneIndex;
            }
            else if (targetIndex >= 0 && targetIndex < PlayListModel.SceneItems.Count)
            {
                captureIndex = targetIndex;
            }

            // An index still out of range falls back to SelectedSceneListItem while captureIndex
            // keeps its value. For example, target 7 with no valid current page keeps captureIndex
            // 7.
            if (captureIndex >= 0 && captureIndex < PlayListModel.SceneItems.Count)
                return PlayListModel.SceneItems[captureIndex];

            return SelectedSceneListItem;
        }

        private void LogThumbnailCaptureResolve(int targetIndex, int captureIndex, SceneData captureScene)
        {
            NLogHelper.LogInfo(LogModuleType.Program,
                $"LoadParamsAsync 缩略图目标解析 targetIndex={targetIndex} _selectSceneIndex={_selectSceneIndex} " +
                $"captureIndex={captureIndex} captureUuid={captureScene?.Uuid} selectedSceneUuid={SelectedSceneListItem?.Uuid} " +
                $"leavingPage={targetIndex != _selectSceneIndex}");
        }

        private void ScheduleProgramSwitchLoadSettled(int completedRequestSequence)
        {
            // Without an Application dispatcher the flag is cleared at once, but only if no newer
            // load has started.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                if (completedRequestSequence == Volatile.Read(ref _programLoadSequence))
                    _programSwitchLoadInProgress = false;
                return;
            }

            // The work is queued at ApplicationIdle, so the flag stays set until the dispatcher
            // has run its higher-priority pending work. The sequence is checked again at that time
            // because another LoadParams may have begun in between.
            dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
            {
                if (completedRequestSequence != Volatile.Read(ref _programLoadSequence))
                    return;

                _programSwitchLoadInProgress = false;
                Base.Log.NLogHelper.LogDebug("节目测试：节目切换加载收尾(ApplicationIdle)，允许 SaveData 更新设备关联");
            }));
        }

        /// <summary>
        /// 接收节目切换命令
        /// </summary>
        /// <param name="data"></param>
        /// <param name="index"></param>
        /// <param name="action"></param>
        public void LoadParams(PlayListData data, int index, Action action = null, Action sceneDataQtChanged = null)
        {
            // isLoadRelated is false for the whole switch. Only the load that is still the newest
            // when it finishes sets it back to true.
            isLoadRelated = false;
            HideTextEdit();
            // Only a null program, or an index at or past the scene count, is rejected here. A
            // negative index passes this check, and so does any index when the program has no
            // scenes.
            if (data == null || (data.SceneItems.Count > 0 && index >= data.SceneItems.Count))
            {
                NLogHelper.LogInfo(LogModuleType.Timing, $"[PerfTiming] PlayListEditVM LoadParams earlyReturn invalidData index={index} hasData={data != null}");
                NLogHelper.LogInfo(LogModuleType.Program, $"LoadParams data is null or index is out of range");
                // Dropping pending work and incrementing the sequence makes any load already in
                // flight stale. Its finally block will then neither set isLoadRelated nor clear
                // the in-progress flag.
                _loadParamsDebouncer.Clear();
                Interlocked.Increment(ref _programLoadSequence);
                _programSwitchLoadInProgress = false;
                PlayListModel = null;
                return;
            }

            _programSwitchLoadInProgress = true;
            // Interlocked.Increment returns the new value, which identifies this request. If it
            // returns 8 and a later call takes 9, the completion of request 8 no longer counts.
            int myLoadSequence = Interlocked.Increment(ref _programLoadSequence);
            NLogHelper.LogInfo(LogModuleType.Timing,
                $"[PerfTiming] PlayListEditVM LoadParams begin uuid={data.Uuid} index={index} loadSeq={myLoadSequence}");
            CanvasBlankDiagLog.Info(LogModuleType.Program,
                $"LoadParams.enter loadSeq={myLoadSequence} target={data.Uuid} {data.Width}x{data.Height} " +
                $"current={PlayListModel?.Uuid ?? "-"} {(PlayListModel != null ? $"{PlayListModel.Width}x{PlayListModel.Height}" : "-")} " +
                $"device={(DeviceModel != null ? $"{DeviceModel.Width}x{DeviceModel.Height}" : "-")} " +
                $"stack={CanvasBlankDiagLog.SafeShortStack(6)}");
            Base.Log.NLogHelper.LogDebug("节目测试：Debounce 开始");
            // The arguments travel as a tuple passed to the debouncer, while myLoadSequence is
            // captured by the closure of this call.
            _loadParamsDebouncer.Debounce(async (param, resultCallback) =>
            {
                Base.Log.NLogHelper.LogInfo(LogModuleType.Timing,
                    $"[PerfTiming] PlayListEditVM LoadParams debouncerInvoke begin loadSeq={myLoadSequence} uuid={param.Item1?.Uuid ?? "-"}");
                try
                {
                    await LoadParamsAsync(param.Item1, param.Item2, myLoadSequence, param.Item3, param.Item4);
                }
                finally
                {
                    // resultCallback is invoked whether LoadParamsAsync completes or throws. The
                    // sequence check after it keeps a superseded load from marking the editor as
                    // loaded.
                    resultCallback();
                    if (myLoadSequence == Volatile.Read(ref _programLoadSequence))
                        isLoadRelated = true;
                    ScheduleProgramSwitchLoadSettled(myLoadSequence);
                    Base.Log.NLogHelper.LogInfo(LogModuleType.Timing,
                        $"[PerfTiming] PlayListEditVM LoadParams end loadSeq={myLoadSequence} uuid={param.Item1?.Uuid ?? "-"}");
                    Base.Log.NLogHelper.LogDebug("节目测试：LoadParamsAsync 完成");
                }
            }, (data, index, action, sceneDataQtChanged));
            Base.Log.NLogHelper.LogDebug(LogModuleType.Program, "节目测试：Debounce 完成");
        }
    }
}
