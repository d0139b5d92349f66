/*
 * Holds the toolbar and page-level commands of the playlist edit view model: renaming a page when
 * its name box loses focus, cancelling or deleting the program being edited, re-queuing its device
 * import task, jumping to task center tabs, and a toolbar dispatcher for the selected widget
 * container. The dispatcher turns a ProgramEditToolbarType into a layout change through
 * SetSelectWidgetContainerLayout or a z-order change among the containers of the selected page.
 * These handlers share SelectedSceneListItem, ContainerSelected and playListModel. Edits are
 * persisted with SaveData(true, false), and removals tell other views through MessageCenter
 * messages such as "PlayListRefresh".
 */
using BLL.Program;
using Config;
using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.WindowsAPICodePack.Dialogs;
using Brireria.Base.Log;
using Base.MessageCenter;
using Brireria.Base.TrackingPoint;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.View;
using Brireria.UI.Program.ViewModel.BottomTab;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Brireria.UI.Program.Models;
using Brireria.Base.Uitls;
using System.Windows.Controls;
using Brireria.UI.Common;
using Brireria.UI.Common.ViewModel;
using Brireria.Core.AiBeautify;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Interfaces;
using Brireria.Core.ProgramImport.Model;
using Brireria.Core.ProgramImport;
using Brireria.UI.Program.ViewModel.RightProperty.Text;
using Brireria.UI.Program.ViewModel.RightProperty.ColorText;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// 失去焦点
        /// </summary>
        public ICommand LostFocusCommand
        {
            // The getter builds a new DelegateCommand on every read instead of caching it in a
            // backing field like the other commands here, so each binding that reads it gets its
            // own instance.
            get
            {
                return new DelegateCommand<object>((param) =>
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "焦点丢失开始页面重命名");
                    // Without a selected page there is nothing to rename, so the edit is dropped
                    // before the text box is examined.
                    if (SelectedSceneListItem == null)
                    {
                        NLogHelper.LogInfo(LogModuleType.Program, "页面重命名-SelectedSceneListItem == null");
                        return;
                    }

                    // The command parameter is expected to be the name TextBox itself; any other
                    // parameter makes the command do nothing.
                    if (param is TextBox txt)
                    {
                        // The old name is compared against the raw text, so a change in
                        // surrounding spaces alone still passes this check and is trimmed below.
                        string oldName = SelectedSceneListItem.Page.Name;
                        //*检查新的页面名称是否符合要求
                        if (oldName == txt.Text || txt.Tag is not PageData) //*没修改名称时
                        {
                            NLogHelper.LogDebug(LogModuleType.Program, $"页面重命名- name={oldName}- {txt == null}");
                            return;
                        }
                        // Trimming happens before validation, so "  Intro  " is checked and stored
                        // as "Intro".
                        string newName = txt.Text.Trim();//*新节目名称 左右去掉空格
                        NLogHelper.LogInfo(LogModuleType.Program, "页面重命名- newName=" + newName);
                        // Text of only spaces becomes empty after Trim and is rejected;
                        // UpdateTarget reloads the bound value into the box, so the user's edit is
                        // discarded.
                        if (string.IsNullOrEmpty(newName))//*新节目名称为空时
                        {
                            NLogHelper.LogInfo(LogModuleType.Program, "页面重命名- Common_RenameEmpty");
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_RenameEmpty"), ResultType.Failure, 3);
                            txt.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();//*文本框名称初始化
                            return;
                        }
                        // Accepts 1 to 64 characters made of letters, digits, combining marks,
                        // spaces and the listed punctuation; for example "Page/1" fails on the
                        // slash and a 65-character name fails on length.
                        if (!RegexHelper.IsTryMatch(newName, "^[\\p{L}\\p{N}\\p{M} ~!@#\\$^&\\-_+=.]{1,64}$", RegexOptions.None))//*新节目名称不符合要求时
                        {
                            NLogHelper.LogInfo(LogModuleType.Program, "页面重命名- Common_RenameFailed");
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_RenameFailed"), ResultType.Failure, 3);
                            txt.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();//*文本框名称初始化
                            return;
                        }
                        // Duplicate names are checked only among the pages of this playlist, which
                        // is looked up by its Uuid; with no PlayListModel a null id is passed.
                        if (NormalSingleton<PlayListService>.Instance.CheckPageNameIsExists(PlayListModel?.Uuid.ToString(), newName))//*新节目名称和其他节目同名
                        {
                            NLogHelper.LogInfo(LogModuleType.Program, "页面重命名- Program_NameExists");
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_NameExists"), ResultType.Failure, 3);
                            txt.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();//*文本框名称初始化
                            return;
                        }
                        if (SelectedSceneListItem != null)
                        {
                            NLogHelper.LogDebug(LogModuleType.Program, "页面重命名- SelectedSceneListItem != null");
                            // The page name is set on the model first, and SaveData then persists
                            // it before the container settings panel is updated.
                            SelectedSceneListItem.Page.Name = newName;
                            SaveData(true, false);
                            if (WidContainerSettingControlViewModel != null && SelectedSceneListItem != null)
                            {
                                // Keeps the name shown by the container settings view model in
                                // step with the renamed page, which it finds by the page Uuid.
                                WidContainerSettingControlViewModel.UpdatePageName(SelectedSceneListItem.Uuid, newName);
                            }
                            NLogHelper.LogDebug(LogModuleType.Program, "页面重命名- Device_RenameSuccess");
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"), ResultType.Success, 3);
                        }
                        else
                        {
                            NLogHelper.LogDebug(LogModuleType.Program, "页面重命名- Device_RenameFailed");
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Failure, 3);
                            return;
                        }
                    }
                }, (arg) =>
                {
                    // The command is always executable; all the checks happen when it runs.
                    return true;
                });
            }
        }

        /// <summary>
        /// 取消
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                // Created on first access and cached in _CancelCommand, so later reads return the
                // same instance.
                return _CancelCommand ?? (_CancelCommand = new DelegateCommand<object>(OnCancelCommand, arg =>
                {
                    return true;
                }));
            }
        }

        /// <summary>
        /// Asks for confirmation, then cancels any running import, deletes the playlist and its
        /// temp folder, and tells other views to refresh. The uuid and name are read before the
        /// dialog opens, and the callback uses those captured values.
        /// </summary>
        public void OnCancelCommand(object obj)
        {
            string strUuid = PlayListModel?.Uuid ?? "";
            string strProgramName = PlayListModel?.Name ?? "";

            DialogWindow window = new DialogWindow(true);
            if (window.DataContext is DialogBoxViewModel m)
            {
                m.SetDialogType(DialogType.Warning, "");
                // The program name is wrapped in quotes and placed into the resource text; the ??
                // "" keeps string.Format from getting a null format if the resource is missing.
                m.Content = string.Format(ResourceDictionaryManager.GetResource("Program_CancelTip1") ?? "", "\"" + strProgramName + "\"");
                m.ContentTip = ResourceDictionaryManager.GetResource("Program_CancelTip2");
                m.TipsVisibility = Visibility.Visible;
                // All of the cleanup is in the confirm callback, so closing the dialog any other
                // way leaves the program untouched.
                m.ConfirmCallback = () =>
                {
                    //*取消当前导入任务
                    if (ImportTask != null)
                    {
                        // The import is cancelled before the playlist is deleted.
                        NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.CancelTask(ImportTask);
                    }
                    bool result = NormalSingleton<PlayListService>.Instance.DeletePlayList(strUuid);
                    if (result)
                    {
                        // The temp folder is named after the program and is removed only when
                        // DeletePlayList reports success.
                        FileHelper.DeleteDirectory(Path.Combine(CommonFolderHelper.TempFolder, strProgramName));
                        NLogHelper.LogDebug(LogModuleType.Program, "节目测试：OnCancelCommand");
                        MessageCenter.Instance.Publish(this, new MessageEventArgs("PlayListRefresh", strUuid, true), DispatcherPriority.DataBind);
                        // Unlike OnDeleteCommand, cancelling also publishes "DeleteLocalMedia"
                        // after the refresh message.
                        MessageCenter.Instance.Publish(this, new MessageEventArgs("DeleteLocalMedia"), DispatcherPriority.DataBind);
                    }
                };
                window.ShowDialog();
            }
        }

        /// <summary>
        /// 重新导入
        /// </summary>
        public ICommand AgainImportCommand
        {
            get
            {
                return _againImportCommand ?? (_againImportCommand = new DelegateCommand<object>(OnAgainImportCommand, (arg) =>
                {
                    return true;
                }));
            }
        }

        /// <summary>
        /// Re-runs the import for this program by taking the same task object out of the manager,
        /// resetting it, and adding it back. Without an ImportTask the request is only logged.
        /// </summary>
        public void OnAgainImportCommand(object obj)
        {
            if (ImportTask == null)
            {
                NLogHelper.LogInfo(LogModuleType.Program, $"OnAgainImportCommand ImportTask is null");
                return;
            }
            NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.RemoveTask(ImportTask);
            ImportTask.Reset();
            NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.AddTask(ImportTask);
        }

        /// <summary>
        /// 删除
        /// </summary>
        public ICommand DeleteCommand
        {
            get
            {
                return _deleteCommand ?? (_deleteCommand = new DelegateCommand<object>(OnDeleteCommand, arg =>
                {
                    return true;
                }));
            }
        }

        /// <summary>
        /// Deletes the playlist at once, with no confirmation, no import cancellation and no
        /// "DeleteLocalMedia" message. The temp folder cleanup and the refresh message happen only
        /// when DeletePlayList returns true.
        /// </summary>
        public void OnDeleteCommand(object obj)
        {
            string strUuid = PlayListModel?.Uuid ?? "";
            string strProgramName = playListModel?.Name ?? "";
            bool result = NormalSingleton<PlayListService>.Instance.DeletePlayList(strUuid);
            if (result)
            {
                FileHelper.DeleteDirectory(Path.Combine(CommonFolderHelper.TempFolder, strProgramName));
                NLogHelper.LogDebug(LogModuleType.Program, "节目测试：OnDeleteCommand");
                MessageCenter.Instance.Publish(this, new MessageEventArgs("PlayListRefresh", strUuid, true), DispatcherPriority.DataBind);
            }
        }

        /// <summary>
        /// 发布中跳转任务中心command
        /// </summary>
        public ICommand PublishingTaskCenterClickCommand
        {
            get
            {
                return _publishingTaskCenterClickCommand ?? (_publishingTaskCenterClickCommand = new DelegateCommand<object>(OnPublishingTaskCenterClickCommand, arg =>
                {
                    return true;
                }));
            }
        }

        public void OnPublishingTaskCenterClickCommand(object obj)
        {
            // Asks the task center to show its Send tab, where publishing tasks are listed.
            MessageCenter.Instance.Publish(this, new MessageEventArgs("TaskCenterShowMessage", TableItemIndex.Send), DispatcherPriority.DataBind);
        }

        /// <summary>
        /// 发布错误跳转任务中心command
        /// </summary>
        public ICommand PublishErrorTaskCenterClickCommand
        {
            get
            {
                return _publisherrorTaskCenterClickCommand ?? (_publisherrorTaskCenterClickCommand = new DelegateCommand<object>(OnPublishErrorTaskCenterClickCommand, arg =>
                {
                    return true;
                }));
            }
        }

        public void OnPublishErrorTaskCenterClickCommand(object obj)
        {
            // Hides the task error bar and shows the scene toolbar again before switching the task
            // center to its Failed tab.
            IsShowTaskError = false;
            IsShowSenceToolBar = true;
            MessageCenter.Instance.Publish(this, new MessageEventArgs("TaskCenterShowMessage", TableItemIndex.Failed), DispatcherPriority.DataBind);
        }

        /// <summary>
        /// 编辑节目工具栏-command
        /// </summary>
        public ICommand ToolbarCommand
        {
            get
            {
                return _toolbarCommand ?? (_toolbarCommand = new DelegateCommand<object>(OnToolbar, arg =>
                {
                    return true;
                }));
            }
        }

        /// <summary>
        /// Maps the toolbar parameter to an action. The parameter goes through ToString and
        /// Enum.TryParse, so both an enum value and its name as a string, such as "VCenter", work.
        /// A numeric string that matches no member still parses and ends in the default branch.
        /// </summary>
        private void OnToolbar(object obj)
        {
            if (obj == null || playListModel == null)
            {
                NLogHelper.LogError(LogModuleType.Program, "ProgramEdit OnToolbar obj or playListModel is null");
                return;
            }

            if (!Enum.TryParse(obj.ToString(), out ProgramEditToolbarType buttonType))
            {
                NLogHelper.LogError(LogModuleType.Program, $"ProgramEdit OnToolbar invalid enum value: {obj}");
                return;
            }

            // Exceptions thrown by any action are logged here and not allowed to leave the
            // command.
            try
            {
                switch (buttonType)
                {
                    case ProgramEditToolbarType.Clear:
                        ClearWidgetContainers();
                        break;
                    case ProgramEditToolbarType.Delete:
                        OnDeleteWidgetContainer();
                        break;
                    case ProgramEditToolbarType.UpZorder:
                        UpSelectWidgetContainer();
                        break;
                    case ProgramEditToolbarType.DownZorder:
                        DownSelectWidgetContainer();
                        break;
                    case ProgramEditToolbarType.TopZorder:
                        TopSelectWidgetContainer();
                        break;
                    case ProgramEditToolbarType.BottomZorder:
                        BottomSelectWidgetContainer();
                        break;
                    case ProgramEditToolbarType.Full:
                        // Full puts the container at 0,0 with the playlist's full width and
                        // height. The new height is then passed on to a text property panel, if
                        // one is open, because the height changed.
                        SetSelectWidgetContainerLayout(0, 0, (int)playListModel.Width, (int)playListModel.Height);
                        OnContainerLayoutHeightPropertyChanged((int)playListModel.Height);
                        break;
                    case ProgramEditToolbarType.VFull:
                        // VFull sets only top and height and passes -1 for left and width. Like
                        // Full, it forwards the new height.
                        SetSelectWidgetContainerLayout(-1, 0, -1, (int)playListModel.Height);
                        OnContainerLayoutHeightPropertyChanged((int)playListModel.Height);
                        break;
                    case ProgramEditToolbarType.HFull:
                        // HFull sets only left and width, so no height notification follows.
                        SetSelectWidgetContainerLayout(0, -1, (int)playListModel.Width, -1);
                        break;
                    case ProgramEditToolbarType.VTop:
                        // VTop changes only the top coordinate, to 0, and passes -1 for the other
                        // three values.
                        SetSelectWidgetContainerLayout(-1, 0, -1, -1);
                        break;
                    case ProgramEditToolbarType.VCenter:
                        HandleVerticalCenter();
                        break;
                    case ProgramEditToolbarType.VBottom:
                        HandleVerticalBottom();
                        break;
                    case ProgramEditToolbarType.HLeft:
                        // HLeft changes only the left coordinate, to 0.
                        SetSelectWidgetContainerLayout(0, -1, -1, -1);
                        break;
                    case ProgramEditToolbarType.HCenter:
                        HandleHorizontalCenter();
                        break;
                    case ProgramEditToolbarType.HRight:
                        HandleHorizontalRight();
                        break;
                    // Less, More, OriginalSize and AutoFit are accepted but do nothing in this
                    // dispatcher.
                    case ProgramEditToolbarType.Less:
                        break;
                    case ProgramEditToolbarType.More:
                        break;
                    case ProgramEditToolbarType.OriginalSize:
                        break;
                    case ProgramEditToolbarType.AutoFit:
                        break;
                    default:
                        NLogHelper.LogError(LogModuleType.Program, $"ProgramEdit OnToolbar unknown toolbar type: {buttonType}");
                        break;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, $"ProgramEdit OnToolbar exception: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Forwards a new container height to the open property panel, but only when its
        /// DataContext is a text or color-text property view model. For any other panel, or none,
        /// nothing happens.
        /// </summary>
        private void OnContainerLayoutHeightPropertyChanged(int height)
        {
            if (CurrentControl?.DataContext is TextPropertyBaseViewModel textPropertyBaseViewModel)
            {
                textPropertyBaseViewModel.OnContainerLayoutHeightPropertyChanged(height);
            }
            else if (CurrentControl?.DataContext is ColorTextPropertyControlViewModel colorTextPropertyControlViewModel)
            {
                colorTextPropertyControlViewModel.OnContainerLayoutHeightPropertyChanged(height);
            }
        }

        private void HandleVerticalCenter()
        {
            // The container's Layout.height is a string and must parse as an int; otherwise the
            // action is logged and skipped.
            if (ContainerSelected == null || playListModel == null || !int.TryParse(ContainerSelected.Layout.height, out int containerHeight))
            {
                NLogHelper.LogWarn(LogModuleType.Program, "ProgramEdit HandleVerticalCenter ContainerSelected or playListModel is null or Layout.height is invalid");
                return;
            }
            // Centres the container vertically. For a playlist 1080 high and a container 301 high:
            // 1080 / 2 = 540, 301 / 2 = 150 by integer division, so top = 390.
            int verticalCenterTop = (int)(playListModel.Height / 2 - containerHeight / 2);
            SetSelectWidgetContainerLayout(-1, verticalCenterTop, -1, -1);
        }

        private void HandleVerticalBottom()
        {
            if (ContainerSelected == null || playListModel == null || !int.TryParse(ContainerSelected.Layout.height, out int containerHeight))
            {
                NLogHelper.LogWarn(LogModuleType.Program, "ProgramEdit HandleVerticalBottom ContainerSelected or playListModel is null or Layout.height is invalid");
                return;
            }
            // Aligns the bottom edge with the playlist's bottom: height 1080 with a container 200
            // high gives top = 880. A container taller than the playlist gets a negative top.
            int verticalBottomTop = (int)(playListModel.Height - containerHeight);
            SetSelectWidgetContainerLayout(-1, verticalBottomTop, -1, -1);
        }

        private void HandleHorizontalCenter()
        {
            if (ContainerSelected == null || playListModel == null || !int.TryParse(ContainerSelected.Layout.width, out int containerWidth))
            {
                NLogHelper.LogWarn(LogModuleType.Program, "ProgramEdit HandleHorizontalCenter ContainerSelected or playListModel is null or Layout.width is invalid");
                return;
            }
            // Centres the container horizontally. Width 1920 with a container 500 wide gives 960 -
            // 250 = 710 as the left.
            int horizontalCenterLeft = (int)(playListModel.Width / 2 - containerWidth / 2);
            SetSelectWidgetContainerLayout(horizontalCenterLeft, -1, -1, -1);
        }

        private void HandleHorizontalRight()
        {
            if (ContainerSelected == null || playListModel == null || !int.TryParse(ContainerSelected.Layout.width, out int containerWidth))
            {
                NLogHelper.LogWarn(LogModuleType.Program, "ProgramEdit HandleHorizontalRight ContainerSelected or playListModel is null or Layout.width is invalid");
                return;
            }
            // Aligns the right edge with the playlist's right: width 1920 with a container 500
            // wide gives left = 1420.
            int horizontalRightLeft = (int)(playListModel.Width - containerWidth);
            SetSelectWidgetContainerLayout(horizontalRightLeft, -1, -1, -1);
        }

        /// <summary>
        /// 清空控件容器列表
        /// </summary>
        private void ClearWidgetContainers()
        {
            // Asks for confirmation, then removes every widget container from the selected page
            // and resets the selection.
            if (SelectedSceneListItem == null)
            {
                return;
            }

            DialogWindow window = new DialogWindow(true);
            if (window.DataContext is DialogBoxViewModel m)
            {
                m.SetDialogType(DialogType.Ask, "");
                m.Content = ResourceDictionaryManager.GetResource("PlayList_Edit_ClearTip");
                m.ConfirmCallback = () =>
                {
                    //*销毁小部件相关预览文件
                    foreach (var i in SelectedSceneListItem.Page.WidgetContainers)
                    {
                        qt.PreviewManager.Instance.DisposeWidgetContainerPreview(i.Uuid.ToString());
                    }
                    SelectedSceneListItem.Page.WidgetContainers.Clear();
                    // Both selections are cleared so that nothing keeps pointing at a removed
                    // container.
                    SelectedWidgetItem = null;
                    ContainerSelected = null;//*
                    SaveData(true, false);
                    // After saving, the program is re-checked and the text editor is hidden, since
                    // the container it may have been editing is gone.
                    ProgramRealTimeCheck();
					HideTextEdit();
				};
                window.ShowDialog();
            }
            // ShowDialog is modal, so this runs after the dialog closes and ClearIsEnabled is
            // re-read against the cleared or unchanged list.
            RaisePropertyChanged(nameof(ClearIsEnabled));
        }

        /// <summary>
        /// 当前控件向上/向下移动
        /// </summary>
        internal void UpSelectWidgetContainer()
        {
            if (SelectedSceneListItem == null || ContainerSelected == null)
            {
                return;
            }
            // GetZOrderList fills this list with the z-orders of the selected page's containers.
            var widthContainersZorderList = new List<int>();
            GetZOrderList(widthContainersZorderList, SelectedSceneListItem);
            // If the selection already has the highest z-order, there is nothing to move past.
            if (widthContainersZorderList.Max() == ContainerSelected.ZOrder) return;
            // Finds the nearest z-order above the selection. With z-orders {1, 3, 4} and the
            // selection at 1, the target is 3.
            var UpWmZorder = widthContainersZorderList.Where(x => x > ContainerSelected.ZOrder).Min();
            var UpWm = SelectedSceneListItem.Page.WidgetContainers.FirstOrDefault(i => i.ZOrder == UpWmZorder);

            if (UpWm != null)
            {
                // Swaps z-orders with the container that holds that next value, then saves.
                ExchangeZOrder(UpWm, ContainerSelected, SelectedSceneListItem.Page.WidgetContainers);
                SaveData(true, false);
            }
        }

        /// <summary>
        /// 当前控件向上/向下移动
        /// </summary>
        internal void DownSelectWidgetContainer()
        {
            if (SelectedSceneListItem == null || ContainerSelected == null) return;
            var widthContainersZorderList = new List<int>();
            GetZOrderList(widthContainersZorderList, SelectedSceneListItem);
            // If the selection already has the lowest z-order, there is nothing to move below.
            if (widthContainersZorderList.Min() == ContainerSelected.ZOrder) return;
            // Finds the nearest z-order below the selection. With {1, 3, 4} and the selection at
            // 4, the target is 3.
            var DownWmZorder = widthContainersZorderList.Where(x => x < ContainerSelected.ZOrder).Max();
            var DownWm = SelectedSceneListItem.Page.WidgetContainers.FirstOrDefault(i => i.ZOrder == DownWmZorder);
            if (DownWm != null)
            {
                ExchangeZOrder(DownWm, ContainerSelected, SelectedSceneListItem.Page.WidgetContainers);
                SaveData(true, false);
            }
        }

        /// <summary>
        /// 当前控件最顶层
        /// </summary>
        internal void TopSelectWidgetContainer()
        {
            if (SelectedSceneListItem == null || ContainerSelected == null) return;
            var widthContainersZorderList = new List<int>();
            GetZOrderList(widthContainersZorderList, SelectedSceneListItem);

            if (widthContainersZorderList.Max() == ContainerSelected.ZOrder) return;
            // Collects every z-order above the selection in ascending order. With {1, 3, 4} and
            // the selection at 1, this gives [3, 4].
            var UpWmZorder = widthContainersZorderList.Where(x => x > ContainerSelected.ZOrder).OrderBy(x => x);
            var UpWm = new List<int>();
            foreach (var item in UpWmZorder)
            {
                UpWm.Add(item);
            }
            // ExchangeZOrderList gets the ascending list and the selected container, and the
            // result is saved.
            ExchangeZOrderList(UpWm, ContainerSelected, SelectedSceneListItem.Page.WidgetContainers);
            SaveData(true, false);
        }

        /// <summary>
        /// 当前控件最底层
        /// </summary>
        internal void BottomSelectWidgetContainer()
        {
            if (SelectedSceneListItem == null || ContainerSelected == null) return;
            var widthContainersZorderList = new List<int>();
            GetZOrderList(widthContainersZorderList, SelectedSceneListItem);
            if (widthContainersZorderList.Min() == ContainerSelected.ZOrder) return;
            // Collects every z-order below the selection in descending order, nearest first. With
            // {1, 3, 4} and the selection at 4, this gives [3, 1].
            var DownWmZorder = widthContainersZorderList.Where(x => x < ContainerSelected.ZOrder).OrderByDescending(x => x);
            var DownWm = new List<int>();
            foreach (var item in DownWmZorder)
            {
                DownWm.Add(item);
            }
            // The descending list goes to ExchangeZOrderList with the selected container, and the
            // result is saved.
            ExchangeZOrderList(DownWm, ContainerSelected, SelectedSceneListItem.Page.WidgetContainers);
            SaveData(true, false);
        }
    }
}
