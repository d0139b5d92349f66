/*
 * Keeps the page strip of a play-list program editor. It turns the play list's scenes into
 * numbered PageInfo rows, tracks which row is selected, and adds, copies, deletes and reorders
 * pages. Stored changes go through the PlayListService singleton. Afterwards the rows are rebuilt
 * or patched in place, and the owning view model is told through the delegate properties it sets.
 * Add, copy, delete and selection by the user first pass the optional BeforePageChangeAsync gate,
 * which can veto them. Selection changes made by the owner go through SetSelectedPage, so they do
 * not echo back as page-change notifications.
 */
using BLL.Program;
using Config;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Program;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Brireria.UI.Program.ViewModel.BottomTab
{
    /// <summary>
    /// Works only against the play list returned by GetPlayListModelAction. If that delegate is
    /// unset, add, copy and delete end in a failure message and reordering is ignored.
    /// </summary>
    public class WidContainerSettingControlViewModel : ViewModelBase
    {
        public WidContainerSettingControlViewModel()
        {
            PageDropHandler = new DropHandler<PageInfo>();
            // Without this subscription, a change reported by the drop handler would leave the
            // serial numbers and the scene order untouched.
            PageDropHandler.DataChanged += PageDropHandler_DataChanged;
        }

        /// <summary>
        /// 拖拽排序帮助类
        /// </summary>
        public DropHandler<PageInfo> PageDropHandler { get; set; }

        /// <summary>
        /// UpdatePages replaces the whole collection; delete and the fallback add patch it in
        /// place. PageCount is computed from it, so every writer raises PageCount itself.
        /// </summary>
        private ObservableCollection<PageInfo> _currentPages;
        public ObservableCollection<PageInfo> CurrentPages
        {
            get => _currentPages;
            set => SetProperty(ref _currentPages, value);
        }

        private PageInfo _selectedPage;
        public PageInfo SelectedPage
        {
            get => _selectedPage;
            set
            {
                // Runs only on an actual change. Sets from the user or from commands refresh each
                // row's IsSelected flag and report the new page, possibly null, to
                // OnPageChangedAction. While _isInternalSetting is true, both steps are skipped
                // because SetSelectedPage has already set the flags.
                if (SetProperty(ref _selectedPage, value))
                {
                    // 只更新当前选中状态，不触发页面切换
                    if (!_isInternalSetting && CurrentPages != null)
                    {
                        foreach (var page in CurrentPages)
                        {
                            // Compares by reference, so a SelectedPage instance that is not in
                            // CurrentPages leaves every row unselected.
                            page.IsSelected = (page == value);
                        }
                    }

                    // 通知外部页面已改变（用户主动切换时）
                    if (!_isInternalSetting)
                    {
                        OnPageChangedAction?.Invoke(value);
                    }
                }
            }
        }

        /// <summary>
        /// True only for the duration of SetSelectedPage.
        /// </summary>
        private bool _isInternalSetting = false; // 防止循环调用

        /// <summary>
        /// Zero when no rows are loaded.
        /// </summary>
        public int PageCount => CurrentPages?.Count ?? 0;

        private bool _canAddPage;
        public bool CanAddPage
        {
            get => _canAddPage;
            set
            {
                if (SetProperty(ref _canAddPage, value))
                {
                    RaisePropertyChanged(nameof(IsAddPageEnabled));
                }
            }
        }

        /// <summary>
        /// True while an add waits for a fold-screen bootstrap. AddPageAsync sets and clears it on
        /// the UI dispatcher.
        /// </summary>
        private bool _isAddPageSetting;
        public bool IsAddPageSetting
        {
            get => _isAddPageSetting;
            set
            {
                if (SetProperty(ref _isAddPageSetting, value))
                {
                    RaisePropertyChanged(nameof(IsAddPageEnabled));
                }
            }
        }

        /// <summary>
        /// Adding is offered only below the page limit and while no bootstrap wait is running.
        /// RunAddPageAsync checks this again before starting.
        /// </summary>
        public bool IsAddPageEnabled => CanAddPage && !IsAddPageSetting;

        // 获取播放列表数据
        public Func<PlayListData> GetPlayListModelAction { get; set; }
        /// <summary>
        /// Receives every selection change that is not internal, including null.
        /// </summary>
        public Action<PageInfo> OnPageChangedAction { get; set; }
        /// <summary>
        /// Awaited before the selection leaves a page and before an add, copy or delete. Returning
        /// false cancels the action, and a null gate counts as approval.
        /// </summary>
        public Func<PageInfo, CancellationToken, Task<bool>> BeforePageChangeAsync { get; set; }
        /// <summary>
        /// Receives the new page's Uuid and the insert index reported by
        /// PlayListService.AddNewPage.
        /// </summary>
        public Action<Guid, int> OnPageAddedAction { get; set; }
        public Action<Guid> OnPageDeletedAction { get; set; }
        public Action<Guid> OnPageCopiedAction { get; set; }
        /// <summary>
        /// Called with the device's Sn and the program Uuid after a successful add, copy or delete.
        /// It runs only when GetDeviceModelAction is also set and returns a device.
        /// </summary>
        public Action<string, string> UpdateDeviceRelatedProgramsAction { get; set; }
        public Func<DeviceModel> GetDeviceModelAction { get; set; }
        public Action OnPageOrderChangedAction { get; set; }
        /// <summary>
        /// Invoked during an add with the freshly reloaded play list, before the rows are rebuilt
        /// from it.
        /// </summary>
        public Action<PlayListData> OnPlayListModelUpdatedAction { get; set; }

        // 命令定义
        private ICommand _addPageCommand;
        /// <summary>
        /// The handler is async void, so the try/catch keeps a failing gate from escaping. The gate
        /// is asked about the page being left, and the add itself is started without awaiting it.
        /// </summary>
        public ICommand AddPageCommand => _addPageCommand ??= new DelegateCommand<object>(async arg =>
        {
            try
            {
                if (SelectedPage != null
                    && !await RunBeforePageChangeAsync(SelectedPage, CancellationToken.None).ConfigureAwait(true))
                {
                    return;
                }

                RunAddPageAsync();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UI_Program, "HTML 编辑器添加页面门禁失败", ex);
            }
        }, arg => true);
        private ICommand _copyPageCommand;
        public ICommand CopyPageCommand => _copyPageCommand ??= new DelegateCommand<Guid>(async pageUuid =>
        {
            try
            {
                // The gate is asked about the page being copied. It falls back to the selected
                // page when the Uuid is not among the rows.
                var selectedTargetPage = CurrentPages?.FirstOrDefault(page => page.Uuid == pageUuid) ?? SelectedPage;
                if (selectedTargetPage != null
                    && !await RunBeforePageChangeAsync(selectedTargetPage, CancellationToken.None).ConfigureAwait(true))
                {
                    return;
                }

                CopyPage(pageUuid);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UI_Program, "HTML 编辑器复制页面门禁失败", ex);
            }
        }, arg => true);

        private ICommand _deletePageCommand;
        public ICommand DeletePageCommand => _deletePageCommand ??= new DelegateCommand<Guid>(async pageUuid =>
        {
            try
            {
                // Only deleting the selected page needs the gate, since removing any other row
                // leaves the selection in place.
                if (SelectedPage?.Uuid == pageUuid
                    && !await RunBeforePageChangeAsync(SelectedPage, CancellationToken.None).ConfigureAwait(true))
                {
                    return;
                }

                DeletePage(pageUuid);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UI_Program, "HTML 编辑器删除页面门禁失败", ex);
            }
        }, arg => CurrentPages != null && CurrentPages.Count > 1);
        /// <summary>
        /// Taken by add, copy and delete. Monitor locks are reentrant, so a nested call on the same
        /// thread enters instead of blocking.
        /// </summary>
        private readonly object _pageLock = new object();
        #region 页面管理方法

        /// <summary>
        /// 更新页面数据
        /// </summary>
        public void UpdatePages(PlayListData playListModel)
        {
            // A null play list, null SceneItems or an empty list all clear the rows and disable
            // adding. Setting SelectedPage to null here is not internal, so OnPageChangedAction
            // receives null if a page was selected.
            if (playListModel?.SceneItems == null || playListModel.SceneItems.Count == 0)
            {
                CurrentPages = new ObservableCollection<PageInfo>();
                CanAddPage = false;
                SelectedPage = null;
                RaisePropertyChanged(nameof(PageCount));
                RaisePropertyChanged(nameof(CanAddPage));
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            // Scenes with no Page are skipped, so serial numbers count only listed pages: scenes
            // [A, no page, B] give A=1 and B=2.
            var scenes = playListModel.SceneItems.Where(item => item != null && item.Page != null).ToList();
            var pages = new ObservableCollection<PageInfo>();
            int nIndex = 1;
            foreach (var item in scenes)
            {
                if (string.IsNullOrWhiteSpace(item.Thumbnail))
                {
                    // A missing thumbnail defaults to the scene's Uuid text, and this value is
                    // written back into the scene object itself.
                    item.Thumbnail = item.Uuid.ToString();
                }
                // A page counts as a fold page only when its Type is exactly FOLD.
                var data = new PageInfo(item.Page.Name, nIndex, item.Uuid, Config.CommonFolderHelper.GetThumbnailPath(item.Thumbnail, playListModel.Uuid))
                {
                    IsFoldPage = item.Page.Type == "FOLD",
                };
                pages.Add(data);
                nIndex++;
            }

            CurrentPages = pages;
            // 100 pages is the cap: 99 rows still allow adding, 100 rows do not. The existing
            // SelectedPage is kept, so it may still refer to a PageInfo from the replaced
            // collection.
            CanAddPage = CurrentPages.Count < 100;
            RaisePropertyChanged(nameof(PageCount));
            RaisePropertyChanged(nameof(CanAddPage));
            CommandManager.InvalidateRequerySuggested();
        }

        public void UpdatePageFoldState(Guid pageUuid, bool isFoldPage)
        {
            var page = CurrentPages?.FirstOrDefault(p => p.Uuid == pageUuid);
            if (page != null)
            {
                page.IsFoldPage = isFoldPage;
            }
            // SelectedPage is updated on its own because after UpdatePages it can be a different
            // instance from the row found above. Raising SelectedPage refreshes bindings to it.
            if (SelectedPage?.Uuid == pageUuid)
            {
                SelectedPage.IsFoldPage = isFoldPage;
                RaisePropertyChanged(nameof(SelectedPage));
            }
        }

        /// <summary>
        /// 设置选中的页面（外部调用不触发事件）
        /// </summary>
        public void SetSelectedPage(Guid pageUuid)
        {
            // The flag is set before any write and cleared in finally. This keeps both the
            // setter's IsSelected loop and OnPageChangedAction from running.
            _isInternalSetting = true;
            try
            {
                // 更新IsSelected状态
                if (CurrentPages != null)
                {
                    foreach (var page in CurrentPages)
                    {
                        // An unknown Uuid clears every flag and then sets SelectedPage to null.
                        page.IsSelected = (page.Uuid == pageUuid);
                    }
                }

                // 设置SelectedPage，这会被Setter检查并跳过事件
                SelectedPage = CurrentPages?.FirstOrDefault(p => p.Uuid == pageUuid);
            }
            finally
            {
                _isInternalSetting = false;
            }
        }

        /// <summary>
        /// 更新页面名称
        /// </summary>
        public void UpdatePageName(Guid pageUuid, string newName)
        {
            // Does nothing when the Uuid is not among the rows. The name is not saved through
            // PlayListService here.
            var page = CurrentPages?.FirstOrDefault(p => p.Uuid == pageUuid);
            if (page != null)
            {
                page.Name = newName;
                // 由于PageInfo不是ViewModelBase，需要手动通知属性变更（使用SelectedPage触发更新）
                RaisePropertyChanged(nameof(SelectedPage));
            }
        }

        private void RunAddPageAsync()
        {
            // Checked again here because the command can always execute. A pending bootstrap wait
            // or the page limit stops the add.
            if (!IsAddPageEnabled)
            {
                NLogHelper.LogDebug("[AddPage] skip: IsAddPageEnabled=false");
                return;
            }

            // The task is not awaited. Faults that AddPageAsync does not catch itself are only
            // logged, from a thread-pool continuation.
            _ = AddPageAsync().ContinueWith(
                t =>
                {
                    if (t.IsFaulted && t.Exception != null)
                    {
                        NLogHelper.LogError("[AddPage] AddPageAsync faulted", t.Exception.GetBaseException());
                    }
                },
                TaskScheduler.Default);
        }

        private async Task AddPageAsync()
        {
            // Quick exit while AddPageCore is running; AddPageCore repeats the check under the
            // lock.
            if (_isAddingPage)
            {
                NLogHelper.LogDebug("[AddPage] skip: already adding page");
                return;
            }

            var playListModel = GetPlayListModelAction?.Invoke();
            if (playListModel == null)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Error);
                return;
            }

            string programUuid = playListModel.Uuid;

            try
            {
                // When a fold-screen bootstrap is pending for this program, adding is disabled on
                // the UI thread first. ConfigureAwait(false) then lets the rest continue on a pool
                // thread.
                if (FoldScreenProgramBootstrap.TryGetPendingBootstrap(programUuid, out _))
                {
                    await Base.Threading.UiDispatcherProvider.InvokeAsync(() => IsAddPageSetting = true);
                    await FoldScreenProgramBootstrap.EnsureBootstrapCompletedAsync(programUuid).ConfigureAwait(false);
                }

                // The user may have opened another program during the wait. The ordinal Uuid
                // comparison keeps the new page from landing in the wrong play list, and this
                // cancel shows no message.
                var currentPlayList = GetPlayListModelAction?.Invoke();
                if (currentPlayList == null
                    || !string.Equals(currentPlayList.Uuid, programUuid, StringComparison.Ordinal))
                {
                    NLogHelper.LogInfo($"[AddPage] cancelled: program switched during fold bootstrap uuid={programUuid}");
                    return;
                }

                // The insert, the row rebuild and the dialogs touch bound collections, so they run
                // on the UI dispatcher.
                await Base.Threading.UiDispatcherProvider.InvokeAsync(AddPageCore);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("[AddPage] failed", ex);
                await Base.Threading.UiDispatcherProvider.InvokeAsync(() =>
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Error));
            }
            finally
            {
                // Runs on every path, so the add command is enabled again even after a cancel or a
                // failure.
                await Base.Threading.UiDispatcherProvider.InvokeAsync(() => IsAddPageSetting = false);
            }
        }

        private void AddPageCore()
        {
            if (_isAddingPage)
            {
                NLogHelper.LogDebug("[AddPage] skip core: already adding page");
                return;
            }

            lock (_pageLock)
            {
                // Because the lock is reentrant, a nested call on the same thread during an add
                // gets past it, and this flag is what stops it.
                if (_isAddingPage)
                {
                    return;
                }

                var playListModel = GetPlayListModelAction?.Invoke();
                if (playListModel == null)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Error);
                    return;
                }

                // The limit is read from the service's stored play list rather than from the rows,
                // so scenes hidden for lacking a Page count too. At 100 scenes the add stops
                // without a message.
                var currentPlayList = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListModel.Uuid);
                if (currentPlayList == null || currentPlayList.SceneItems.Count >= 100) return;

                // Reset in finally, so a throwing service call does not block later adds.
                _isAddingPage = true;
                try
                {
                    string pageName = CreatePageName(playListModel);
                    Guid newPageUuid = Guid.Empty;
                    int insertIndex = 0;
                    // The service reports the new page's Uuid and position through the ref
                    // arguments. They are read only when it returns true.
                    var success = NormalSingleton<PlayListService>.Instance.AddNewPage(pageName, playListModel.Uuid, ref newPageUuid, ref insertIndex);
                    if (success)
                    {
                        var updatedPlayList = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListModel.Uuid);
                        if (updatedPlayList != null)
                        {
                            OnPlayListModelUpdatedAction?.Invoke(updatedPlayList); // 关键点：立即通知外部ViewModel更新PlayListModel
                            UpdatePages(updatedPlayList);
                            var newPageInfo = CurrentPages?.FirstOrDefault(p => p.Uuid == newPageUuid);
                            if (newPageInfo != null)
                            {
                                // Selecting the new page goes through the setter, so
                                // OnPageChangedAction fires before OnPageAddedAction.
                                SelectedPage = newPageInfo;
                                OnPageAddedAction?.Invoke(newPageUuid, insertIndex);
                            }
                        }
                        else
                        {
                            // 回退处理
                            if (CurrentPages != null)
                            {
                                // Fallback for a null reload. The row is appended at the end and
                                // then every row is renumbered, so its final SerialNumber is its
                                // list position, not insertIndex + 1. Its thumbnail path uses the
                                // Uuid with a .jpg extension.
                                var newPageInfo = new PageInfo(pageName, insertIndex + 1, newPageUuid, Config.CommonFolderHelper.GetThumbnailPath($"{newPageUuid}.jpg", playListModel.Uuid));
                                CurrentPages.Add(newPageInfo);
                                for (int i = 0; i < CurrentPages.Count; i++)
                                {
                                    CurrentPages[i].SerialNumber = i + 1;
                                }
                                CanAddPage = CurrentPages.Count < 100;
                                RaisePropertyChanged(nameof(PageCount));
                                RaisePropertyChanged(nameof(CanAddPage));
                                CommandManager.InvalidateRequerySuggested();
                                SelectedPage = newPageInfo;
                                OnPageAddedAction?.Invoke(newPageUuid, insertIndex);
                            }
                        }

                        // 更新设备配置的关联关系
                        if (UpdateDeviceRelatedProgramsAction != null && GetDeviceModelAction != null)
                        {
                            var deviceModel = GetDeviceModelAction.Invoke();
                            if (deviceModel != null)
                            {
                                NLogHelper.LogDebug("添加页面更新关联关系");
                                UpdateDeviceRelatedProgramsAction.Invoke(deviceModel.Sn, playListModel.Uuid);
                            }
                        }
                    }
                    else
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Error);

                    }
                }
                finally
                {
                    _isAddingPage = false;
                }
            }
        }

        /// <summary>
        /// Only opens the naming dialog. The copy itself happens in ShowRenameOrCopyWinConfirm
        /// after the user confirms, and the lock stays held while the modal dialog is open.
        /// </summary>
        public void CopyPage(Guid pageUuid)
        {
            lock (_pageLock)
            {
                var playListModel = GetPlayListModelAction?.Invoke();
                if (playListModel == null)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Error);
                    return;
                }
                ShowRenameOrCopyWin(false, true, pageUuid.ToString());
            }
        }

        public void DeletePage(Guid pageUuid)
        {
            lock (_pageLock)
            {
                var playListModel = GetPlayListModelAction?.Invoke();
                if (playListModel == null)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteFailed"), ResultType.Error);
                    return;
                }

                // 查找要删除的页面
                var pageToDelete = CurrentPages?.FirstOrDefault(x => x.Uuid == pageUuid);
                if (pageToDelete == null)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteFailed"), ResultType.Error);
                    return;
                }

                // Pages are never deleted down to zero. This repeats the command's rule for
                // callers that invoke DeletePage directly.
                if (CurrentPages != null && CurrentPages.Count <= 1)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("PublishCheck_Tips_PageOnlyOne_CannotDelete"), ResultType.Error);
                    return;
                }

                // A page the service reports as empty is removed at once. Any other page needs
                // confirmation, and closing the dialog without confirming leaves the page in
                // place. If the dialog has no DialogBoxViewModel, nothing is shown or deleted.
                if (NormalSingleton<PlayListService>.Instance.CheckProgramPageIsNull(pageUuid, playListModel.Uuid))
                {
                    DeletePageInternal(pageUuid);
                }
                else
                {
                    DialogWindow dialogWindow = new DialogWindow(true);
                    DialogBoxViewModel viewModel = dialogWindow.DataContext as DialogBoxViewModel;
                    if (viewModel != null)
                    {
                        viewModel.SetDialogType(DialogType.rename, "");
                        // The page name is quoted into the message. A missing resource gives an
                        // empty format string instead of null.
                        viewModel.Content = string.Format(ResourceDictionaryManager.GetResource("Page_DeleteTip1") ?? "", "\"" + pageToDelete.Name + "\"");
                        viewModel.ContentTip = ResourceDictionaryManager.GetResource("Program_DeleteTip2");
                        viewModel.TipsVisibility = Visibility.Visible;
                        viewModel.ConfirmCallback = () =>
                        {
                            DeletePageInternal(pageUuid);
                        };
                        dialogWindow.ShowDialog();
                    }
                }
            }
        }

        private void DeletePageInternal(Guid pageUuid)
        {
            // Re-reads the play list rather than taking the caller's copy. A null result ends the
            // method without any message.
            var playListModel = GetPlayListModelAction?.Invoke();
            if (playListModel == null)
            {
                return;
            }

            var success = NormalSingleton<PlayListService>.Instance.DeletePage(pageUuid, playListModel.Uuid);
            if (success)
            {
                AiBeautifyListLifecycleHooks.AfterDeletePage(playListModel.Uuid, pageUuid.ToString());

                // 原地更新UI，不重新加载数据
                var pageToRemove = CurrentPages?.FirstOrDefault(p => p.Uuid == pageUuid);
                // The row is removed in place and the remaining rows are renumbered. Deleting B
                // from [A, B, C] leaves A=1 and C=2 without reloading from the service.
                if (pageToRemove != null)
                {
                    CurrentPages?.Remove(pageToRemove);
                    // 重新计算序号
                    for (int i = 0; i < (CurrentPages?.Count ?? 0); i++)
                    {
                        CurrentPages[i].SerialNumber = i + 1;
                    }
                    CanAddPage = (CurrentPages?.Count ?? 0) < 100;
                    RaisePropertyChanged(nameof(PageCount));
                    RaisePropertyChanged(nameof(CanAddPage));
                    CommandManager.InvalidateRequerySuggested();
                }

                // 如果删除的是当前选中的页面，切换到第一个页面
                PageInfo newSelectedPage = SelectedPage;
                // When the deleted row was selected, the first remaining row replaces it; in the
                // example that is A. The change is committed only after OnPageDeletedAction, so
                // the owner learns of the deletion before the page change.
                if (SelectedPage?.Uuid == pageUuid)
                {
                    newSelectedPage = CurrentPages?.FirstOrDefault();
                }

                OnPageDeletedAction?.Invoke(pageUuid);

                // 更新设备配置的关联关系
                if (UpdateDeviceRelatedProgramsAction != null && GetDeviceModelAction != null)
                {
                    var deviceModel = GetDeviceModelAction.Invoke();
                    if (deviceModel != null)
                    {
                        NLogHelper.LogDebug("删除页面更新关联关系");
                        UpdateDeviceRelatedProgramsAction.Invoke(deviceModel.Sn, playListModel.Uuid);
                    }
                }

                // 如果选中页面改变了，需要更新
                if (SelectedPage != newSelectedPage)
                {
                    // Goes through the setter, so OnPageChangedAction fires only if the selection
                    // actually moved.
                    SelectedPage = newSelectedPage;
                }

                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess"), ResultType.Success);
            }
            else
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteFailed"), ResultType.Error);
            }
        }

        public async Task<bool> SelectPageAsync(PageInfo pageInfo, CancellationToken cancellationToken = default)
        {
            // Throws for a null page. Reselecting the current Uuid returns true without asking the
            // gate. Otherwise false means the gate vetoed and the selection is unchanged.
            ArgumentNullException.ThrowIfNull(pageInfo);

            if (SelectedPage?.Uuid == pageInfo.Uuid)
            {
                return true;
            }

            // ConfigureAwait(true) resumes on the caller's context, so SelectedPage is set on the
            // UI thread.
            if (!await RunBeforePageChangeAsync(pageInfo, cancellationToken).ConfigureAwait(true))
            {
                return false;
            }

            CommitSelectedPage(pageInfo);
            return true;
        }

        private async Task<bool> RunBeforePageChangeAsync(PageInfo targetPage, CancellationToken cancellationToken)
        {
            // A missing gate always approves. Exceptions from the gate itself propagate to the
            // caller.
            return BeforePageChangeAsync == null
                || await BeforePageChangeAsync(targetPage, cancellationToken).ConfigureAwait(true);
        }

        private void CommitSelectedPage(PageInfo pageInfo)
        {
            // Uses the setter, so the row flags update and OnPageChangedAction fires.
            SelectedPage = pageInfo;
        }

        private string CreatePageName(PlayListData playListModel)
        {
            // Takes the largest trailing number among all page names, not only those starting with
            // the base text. Names ending in 1, in no digits and in 7 give the base text followed
            // by 8. With no numbered names, the base text is followed by 1.
            string pageName = ResourceDictionaryManager.GetResource("Program_Page");

            List<int> numbers = new();
            // Reads the service's stored copy, so names of scenes hidden from the rows are counted
            // too. A null playListModel gives the base text followed by 1.
            PlayListData playListDataByUuid = playListModel == null ? null : NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListModel.Uuid);
            if (playListDataByUuid?.SceneItems != null)
            {
                foreach (SceneData sceneItem in playListDataByUuid.SceneItems)
                {
                    if (sceneItem != null)
                    {
                        int defaultValue;
                        if (sceneItem.Page?.Name != null && GetStrLastInt(sceneItem.Page.Name, out defaultValue))
                        {
                            numbers.Add(defaultValue);
                        }
                    }
                }
            }

            if (numbers.Count > 0)
            {
                pageName += (numbers.Max() + 1).ToString();
            }
            else
            {
                pageName += 1.ToString();
            }

            return pageName;
        }

        /// <summary>
        /// 从字符串末尾提取整数
        /// </summary>
        private static bool GetStrLastInt(string str, out int defaultValue)
        {
            // Matches only the digit run at the very end: Scene12 gives 12, and 12Scene gives
            // false. A run too large for int makes int.Parse throw. That case, like a regex
            // timeout after one second, is logged and reported as false.
            defaultValue = 0;
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }

            try
            {
                Match match = Regex.Match(str, @"\d+$", RegexOptions.None, TimeSpan.FromSeconds(1));
                if (match.Success)
                {
                    defaultValue = int.Parse(match.Value);
                    return true;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("GetStrLastInt Exception", ex);
            }
            return false;
        }

        /// <summary>
        /// 显示重命名/复制页面对话框
        /// </summary>
        private void ShowRenameOrCopyWin(bool isRename, bool isPage, string uuid)
        {
            if (isPage)
            {
                var playListModel = GetPlayListModelAction?.Invoke();
                if (playListModel == null)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Error);
                    return;
                }
            }

            // The prompt is owned by the main window and sized to its current actual width and
            // height.
            GeneralPromptBox generalPromptBox = new GeneralPromptBox
            {
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.NoResize,
                Width = Application.Current.MainWindow.ActualWidth,
                Height = Application.Current.MainWindow.ActualHeight
            };

            object dataContext = generalPromptBox.DataContext;
            GeneralPromptBoxViewModel viewModel = dataContext as GeneralPromptBoxViewModel;
            if (viewModel != null)
            {
                CustomVerificationResult result = new CustomVerificationResult
                {
                    ReminderInformation = ResourceDictionaryManager.GetResource("Program_NameExists")
                };

                if ((!isRename) && isPage)
                {
                    // Copying adds a page, so the 100-page limit in CanAddPage applies, and no
                    // dialog opens once it is reached.
                    if (!CanAddPage)
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("OverMaxPageCount"), ResultType.Error);
                        return;
                    }
                    viewModel.Title = ResourceDictionaryManager.GetResource("Common_Copy_Text");

                    viewModel.TextBoxText = CreateCopyPageName(uuid);
                    viewModel.TextBoxCustomVerification = delegate (string res)
                    {
                        // Validation passes only for a name that no current row has exactly, using
                        // ordinal, case-sensitive string equality. With no rows loaded it always
                        // fails.
                        result.IsVerificationPassed = (CurrentPages != null) && (!CurrentPages.Any((PageInfo x) => x.Name == res));
                        return result;
                    };
                }

                viewModel.CallBack = delegate (GeneralPromptBoxResultType res)
                {
                    if (res == GeneralPromptBoxResultType.OK)
                    {
                        // The confirmed name is read from the dialog's TextBoxText at the moment
                        // OK is pressed.
                        ShowRenameOrCopyWinConfirm(uuid, viewModel.TextBoxText, isRename, isPage);
                    }
                };
            }

            generalPromptBox.ShowDialog();
        }

        /// <summary>
        /// 创建复制页面的名称
        /// </summary>
        private string CreateCopyPageName(string uuid)
        {
            // Without a play list, or when the Uuid does not parse or match a row, the method
            // falls back to a fresh name from CreatePageName.
            var playListModel = GetPlayListModelAction?.Invoke();
            if (playListModel == null)
                return CreatePageName(playListModel);

            if (Guid.TryParse(uuid, out var pageUuid))
            {
                var sourcePagee = CurrentPages?.FirstOrDefault(p => p.Uuid == pageUuid);
                if (sourcePagee != null)
                {
                    string sName = sourcePagee.Name;

                    if (this.CurrentPages != null)
                    {
                        // The base is the source name, an underscore and the Program_DuplicateText
                        // resource. Each row name that starts with this base adds the positive
                        // integer right after it. If the resource were Copy, rows Home_Copy1 and
                        // Home_Copy2 make a copy of Home get Home_Copy3. Home, Home_Copy and
                        // Home_Copy0 add nothing.
                        sName = sName + "_" + ResourceDictionaryManager.GetResource("Program_DuplicateText");
                        List<int> numbers = new List<int>();
                        foreach (var item in this.CurrentPages)
                        {
                            if (item?.Name != null && int.TryParse(GetSuffixAfterPrefix(item.Name, sName), out int num))
                            {
                                if (num > 0)
                                    numbers.Add(num);
                            }
                        }
                        if (numbers.Count > 0)
                        {
                            sName += (numbers.Max() + 1).ToString();
                        }
                        else
                        {
                            sName += 1.ToString();
                        }
                    }

                    return sName;
                }
            }

            return CreatePageName(playListModel);
        }

        /// <summary>
        /// 从前缀之后提取序号
        /// </summary>
        private static string GetSuffixAfterPrefix(string input, string prefix)
        {
            // The prefix is escaped, so dots or brackets in page names match literally. The rest
            // of the name up to any line break is returned. No match, or a timeout, gives an empty
            // string, which int.TryParse then rejects.
            string pattern = "^" + Regex.Escape(prefix) + "(.*)";
            try
            {
                Match match = Regex.Match(input, pattern, RegexOptions.None, TimeSpan.FromSeconds(1));
                if (match.Success && match.Groups.Count > 1)
                {
                    return match.Groups[1].Value;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("GetSuffixAfterPrefix Exception", ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// 处理重命名/复制确认
        /// </summary>
        private void ShowRenameOrCopyWinConfirm(string uuid, string newName, bool isRename, bool isPage)
        {
            // Handles only the page-copy case. Any path that misses the success message ends at
            // the failure message below: an unparsable Uuid, a missing play list, a failed copy or
            // a null reload.
            if (!string.IsNullOrEmpty(uuid) && isPage)
            {
                if (Guid.TryParse(uuid, out Guid pageUid))
                {
                    Guid newPageUuid = Guid.Empty;
                    var playListModel = GetPlayListModelAction?.Invoke();
                    bool bResult = playListModel != null && NormalSingleton<PlayListService>.Instance.CopyPage(pageUid, newName, playListModel.Uuid, ref newPageUuid);
                    if (bResult)
                    {
                        // Runs right after the service copy succeeds, before the rows are rebuilt.
                        AiBeautifyListLifecycleHooks.AfterCopyPage(playListModel.Uuid, pageUid.ToString(), newPageUuid.ToString());

                        var updatedPlayList = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListModel.Uuid);
                        if (updatedPlayList != null)
                        {
                            UpdatePages(updatedPlayList);
                            var newPageInfo = CurrentPages?.FirstOrDefault(p => p.Uuid == newPageUuid);
                            if (newPageInfo != null)
                            {
                                // The copy is selected through the setter, so OnPageChangedAction
                                // fires before OnPageCopiedAction. If the copy is absent from the
                                // rebuilt rows, neither fires, but the device update and the
                                // success message still follow.
                                SelectedPage = newPageInfo;
                                OnPageCopiedAction?.Invoke(newPageUuid);
                            }

                            // 更新设备配置的关联关系
                            if (UpdateDeviceRelatedProgramsAction != null && GetDeviceModelAction != null)
                            {
                                var deviceModel = GetDeviceModelAction.Invoke();
                                if (deviceModel != null)
                                {
                                    NLogHelper.LogDebug("复制页面更新关联关系");
                                    UpdateDeviceRelatedProgramsAction.Invoke(deviceModel.Sn, playListModel.Uuid);
                                }
                            }

                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"), ResultType.Success);
                            return;
                        }
                    }
                }
            }
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Error);
        }
        #endregion
        /// <summary>
        /// True only while AddPageCore holds the lock and inserts. AddPageAsync and AddPageCore
        /// read it to drop overlapping adds.
        /// </summary>
        private bool _isAddingPage = false;

        /// <summary>
        /// 页面拖拽排序事件处理
        /// </summary>
        private void PageDropHandler_DataChanged(object sender, EventArgs e)
        {
            // Nothing is synced unless both the rows and the play-list source exist.
            if (CurrentPages == null || GetPlayListModelAction == null) return;

            var playListModel = GetPlayListModelAction();
            if (playListModel == null) return;

            // 更新序号
            for (int i = 0; i < CurrentPages.Count; i++)
            {
                // SerialNumber is 1-based for display, while OrderNumber below is the 0-based
                // index.
                CurrentPages[i].SerialNumber = i + 1;
            }

            // 同步 SceneItems 顺序
            var sceneItems = playListModel.SceneItems.ToList();
            // Walks the rows in their order and looks scenes up in a snapshot, moving each
            // matching scene to its row's index. Rows [C, A, B] over scenes [A, B, C] put C at 0,
            // A at 1 and B at 2. Scenes without a row end up after the listed ones. No
            // PlayListService call is made here; the owner is told afterwards.
            for (int newIndex = 0; newIndex < CurrentPages.Count; newIndex++)
            {
                var pageInfo = CurrentPages[newIndex];
                var scene = sceneItems.FirstOrDefault(s => s.Uuid == pageInfo.Uuid);
                if (scene != null)
                {
                    scene.OrderNumber = newIndex;
                    playListModel.SceneItems.Remove(scene);
                    playListModel.SceneItems.Insert(newIndex, scene);
                }
            }

            // 通知外部页面顺序已改变
            OnPageOrderChangedAction?.Invoke();
        }
    }
}
