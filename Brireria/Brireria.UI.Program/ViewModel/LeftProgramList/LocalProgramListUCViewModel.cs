/*
 * Drives the list of local programs for either the JT or the normal program type. OnLoaded points
 * the shared PlayListService at the current device and reloads from the database only when the
 * device serial changes or after ClearLoadRecord; the device's related program moves to the top
 * and is selected. Changing SelectedPlayList asynchronously asks the host to save the HTML editor,
 * reads the full program and hands it to the edit page through LoadEditPageAction. Right-click
 * codes dispatch to copy, delete, inline rename and export, and export runs on a background queue
 * behind a cancellable progress window.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using BLL.Program;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Model.Device;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.Helper;
using Brireria.UI.Common.View;
using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Brireria.UI.Program.ViewModel.LeftProgramList;

/// <summary>
/// 本地节目列表：新建、重命名（空名与已有名称不收）、复制、删除、导出到 U 盘；选中的节目在编辑页打开。
/// 编辑页的钩子由 ProgramPageViewModel 接上。
/// </summary>
public class LocalProgramListUCViewModel : LifecycleViewModelBase
{
    /// <summary>
    /// Program size used by AddPlayList when no device is bound.
    /// </summary>
    private const int FallbackProgramWidth = 1920;
    private const int FallbackProgramHeight = 1080;
    /// <summary>
    /// Preference key holding the folder last chosen in PickFolder, which becomes the next starting
    /// folder.
    /// </summary>
    private const string ConfigKey_LastProgramExportPath = "LastProgramExportPath";
    /// <summary>
    /// Selects ProgramType.JT or Normal when programs are loaded and created.
    /// </summary>
    private readonly bool _isJT;
    private DeviceModel _deviceModel;
    // 已为哪台设备加载过列表（无设备时为空串）；null 表示需要重新加载
    private string _loadedSn;
    private ObservableCollection<ProgramItemModel> _playLists;
    private ProgramItemModel _selectedPlayList;
    private bool _isShowProgramNone;
    private bool _addButtonIsEnable = true;

    public LocalProgramListUCViewModel(bool isJT)
    {
        _isJT = isJT;
    }

    #region 编辑页钩子

    /// <summary>
    /// 在编辑页打开节目：(节目, 页面变化回调, 页序号, 屏幕 uuid)
    /// </summary>
    public Action<PlayListData, Action, int, string> LoadEditPageAction { get; set; }

    /// <summary>
    /// 切换节目前保存美化编辑器（HTML）的内容；false 时不切换
    /// </summary>
    public Func<Task<bool>> EnsureHtmlEditorPersistedBeforeProgramSwitch { get; set; }

    /// <summary>
    /// 导出前保存美化编辑器（HTML）的内容；false 时不导出
    /// </summary>
    public Func<Task<bool>> EnsureHtmlEditorPersistedBeforeExport { get; set; }

    /// <summary>
    /// Receives the current device, possibly null, and the fully loaded program just before it
    /// opens in the edit page.
    /// </summary>
    public Action<DeviceModel, PlayListData> CheckResolutionIsAdaptiveAction { get; set; }

    /// <summary>
    /// 列表改了当前节目（如重命名）后，把数据交给编辑页
    /// </summary>
    public Action<PlayListData> UpdatePlayListModelAction { get; set; }

    /// <summary>
    /// 编辑页截取当前页缩略图
    /// </summary>
    public Func<Task> OnScreenShot { get; set; }

    /// <summary>
    /// Receives the uuid and the new name after a rename has been stored.
    /// </summary>
    public Action<string, string> RenamePlayListNameAction { get; set; }

    public Action LoginAction { get; set; }

    #endregion

    public ObservableCollection<ProgramItemModel> PlayLists
    {
        get => _playLists;
        set => SetProperty(ref _playLists, value);
    }

    public ProgramItemModel SelectedPlayList
    {
        get => _selectedPlayList;
        set
        {
            // The previous value is captured before SetProperty overwrites the field, so a
            // rejected switch can restore it.
            var previous = _selectedPlayList;
            // Only a real change starts the switch, which runs without being awaited.
            if (SetProperty(ref _selectedPlayList, value))
                _ = SelectionChangedAsync(previous, value);
        }
    }

    public bool IsShowProgramNone
    {
        get => _isShowProgramNone;
        set => SetProperty(ref _isShowProgramNone, value);
    }

    public bool AddButtonIsEnable
    {
        get => _addButtonIsEnable;
        set => SetProperty(ref _addButtonIsEnable, value);
    }

    /// <summary>
    /// 清除加载记录，下次 OnLoaded 重新从数据库读列表
    /// </summary>
    public void ClearLoadRecord() => _loadedSn = null;

    /// <summary>
    /// 以设备（可为 null）激活列表：读列表，当前设备最近发布的节目置顶并选中，否则选第一个
    /// </summary>
    public void OnLoaded(TreeDeviceItemModel deviceItemModel)
    {
        // The parameterless lifecycle OnLoaded runs only while IsLoaded is false.
        if (!IsLoaded)
            OnLoaded();
        _deviceModel = deviceItemModel?.DeviceModel;
        // The shared service follows the bound device and is cleared when none is bound.
        if (_deviceModel != null)
            NormalSingleton<PlayListService>.Instance.SetDeviceModel(_deviceModel);
        else
            NormalSingleton<PlayListService>.Instance.DeviceModel = null; // 设备已清除：局部更新不再列上一台设备的文件
        var sn = _deviceModel?.Sn ?? "";
        // With the same device serial and a loaded list, the list is kept. ClearLoadRecord sets
        // null, which never equals a serial or "", so the next call reloads.
        if (_loadedSn == sn && PlayLists != null)
            return;
        _loadedSn = sn;
        LoadPlayListFromDB();
    }

    /// <summary>
    /// Rows call back into this view model for right-click actions and inline rename.
    /// </summary>
    private ProgramItemModel CreateItem(PlayListData data) =>
        new(data.Uuid, data.Name, data.Width, data.Height)
        {
            RightButtonAction = RightButton,
            RenameSaveAction = RenamePlayListName,
        };

    private void LoadPlayListFromDB()
    {
        // A null result from the service is treated as an empty list.
        var datas = NormalSingleton<PlayListService>.Instance.GetPlayListMetaListByProgramType(_isJT ? ProgramType.JT : ProgramType.Normal)
                    ?? new List<PlayListData>();
        PlayLists = new ObservableCollection<ProgramItemModel>(datas.Select(CreateItem));
        IsShowProgramNone = PlayLists.Count == 0;
        // Without a device serial there is no related program.
        var relatedUuid = string.IsNullOrEmpty(_deviceModel?.Sn) ? null
            : NormalSingleton<PlayListService>.Instance.QueryDeviceRelatedProgram(_deviceModel.Sn)?.ProgramId;
        var related = PlayLists.FirstOrDefault(x => x.Uuid == relatedUuid);
        if (related != null)
            TopSelectedRelatedProgram(related);
        // Selection priority: the device's related program, then the row with the previously
        // selected uuid, then the first row.
        var selected = related ?? PlayLists.FirstOrDefault(x => x.Uuid == _selectedPlayList?.Uuid) ?? PlayLists.FirstOrDefault();
        // 同一节目重新加载时也要刷新编辑页
        _selectedPlayList = null;
        // Because the field was reset, the setter passes previous as null, so this switch skips
        // the HTML-editor save check.
        SelectedPlayList = selected;
        // When the list is empty, the edit page is given null to clear it.
        if (selected == null)
            LoadEditPageAction?.Invoke(null, null, 0, null);
    }

    private async Task SelectionChangedAsync(ProgramItemModel previous, ProgramItemModel model)
    {
        // Clearing the selection loads nothing.
        if (model == null)
            return;
        // 美化编辑器未能保存时留在原节目
        if (previous != null && EnsureHtmlEditorPersistedBeforeProgramSwitch != null &&
            !await EnsureHtmlEditorPersistedBeforeProgramSwitch())
        {
            // The field is restored directly rather than through the setter, so no second switch
            // starts; the notification moves the list's selection back.
            _selectedPlayList = previous;
            RaisePropertyChanged(nameof(SelectedPlayList));
            return;
        }
        // Full program data is read by uuid, because rows only hold uuid, name and size.
        var data = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(model.Uuid);
        // Drops the result when the program is gone or the user picked another row while the save
        // check was awaited; clicking A and then B quickly leaves only B loading.
        if (data == null || !ReferenceEquals(model, _selectedPlayList))
            return;
        CheckResolutionIsAdaptiveAction?.Invoke(_deviceModel, data);
        LoadEditPageAction?.Invoke(data, null, 0, null);
    }

    /// <summary>
    /// 编辑页保存了节目：同步名称与分辨率
    /// </summary>
    public void ProgramChanged(PlayListData data)
    {
        // Programs that are not in the list are ignored.
        var model = PlayLists?.FirstOrDefault(x => x.Uuid == data?.Uuid);
        if (model == null)
            return;
        model.Name = data.Name;
        model.Width = data.Width;
        model.Height = data.Height;
    }

    /// <summary>
    /// 取消所有节目的“已发布到当前设备”标记
    /// </summary>
    public void ClearRelatedPrograms()
    {
        foreach (var model in PlayLists ?? [])
            model.IsRelated = false;
    }

    /// <summary>
    /// 标记为当前设备最近发布的节目并移到列表顶部
    /// </summary>
    public void TopSelectedRelatedProgram(ProgramItemModel target)
    {
        target.IsRelated = true;
        // The index is -1 when the list is null or lacks the target, and 0 when the target is
        // already on top; in both cases only the flag changes.
        var index = PlayLists?.IndexOf(target) ?? -1;
        if (index > 0)
            PlayLists.Move(index, 0);
    }

    #region 新建

    private ICommand _addPlayListCommand;

    public ICommand AddPlayListCommand =>
        _addPlayListCommand ??= new DelegateCommand<object>(AddPlayList, _ => true);

    private void AddPlayList(object obj)
    {
        // 一秒内不能再点，免得双击建出两个节目
        AddButtonIsEnable = false;
        // The continuation runs on a pool thread, so re-enabling the button is posted to the UI
        // thread.
        Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ => UiDispatcherProvider.Post(() => AddButtonIsEnable = true));

        // The device's size when a device is bound, otherwise 1920x1080.
        var width = _deviceModel?.Width ?? FallbackProgramWidth;
        var height = _deviceModel?.Height ?? FallbackProgramHeight;
        if (!NormalSingleton<PlayListService>.Instance.CreateDefaultPlayList(width, height, out var playListData, out _, _isJT))
        {
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("CloudServer_AddFail"), ResultType.Error);
            return;
        }
        var model = CreateItem(playListData);
        // The list may still be null if OnLoaded never ran.
        PlayLists ??= new ObservableCollection<ProgramItemModel>();
        PlayLists.Insert(0, model);
        IsShowProgramNone = false;
        // Selecting the new program opens it in the edit page.
        SelectedPlayList = model;
        // 新节目进入行内重命名，被拒时还原默认名
        model.IsEdit = true;
    }

    #endregion

    #region 右键菜单：0 复制、1 删除、2 重命名、4 导出

    private void RightButton(string uuid, int type, string name)
    {
        // Codes other than 0, 1, 2 and 4 do nothing.
        switch (type)
        {
            case 0:
                CopyPlayList(uuid);
                break;
            case 1:
                // A single-row list goes through the same confirmation as a batch delete.
                DeletePlayLists(PlayLists.Where(x => x.Uuid == uuid).ToList());
                break;
            case 2:
                var model = PlayLists?.FirstOrDefault(x => x.Uuid == uuid);
                // This only enters inline edit; the typed name comes back through RenameSaveAction
                // to RenamePlayListName.
                if (model != null)
                    model.IsEdit = true;
                break;
            case 4:
                _ = ExportPlayListAsync(uuid);
                break;
        }
    }

    /// <summary>
    /// 行内重命名提交：名称未变时不做事；空名、不合规或已有的名称被拒，列表里还原为存着的名称
    /// </summary>
    private void RenamePlayListName(string uuid, string newName)
    {
        var model = PlayLists?.FirstOrDefault(x => x.Uuid == uuid);
        var playListData = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(uuid);
        // An unknown uuid or an unchanged name does nothing.
        if (model == null || playListData == null || playListData.Name == newName)
            return;

        // Checks run in order and the first failure wins. A blank name fails first. Next the name
        // must match 1–64 letters, digits, marks, spaces or ~!@#$^&-_+=., so "Lobby 2" passes and
        // "a/b" fails. Last, a name already used within the same program type fails.
        string error = null;
        if (string.IsNullOrWhiteSpace(newName))
            error = "Common_RenameEmpty";
        else if (!RegexHelper.IsTryMatch(newName, @"^[\p{L}\p{N}\p{M} ~!@#\$^&\-_+=.]{1,64}$"))
            error = "Common_RenameFailed";
        else if (NormalSingleton<PlayListService>.Instance.CheckProgramNameIsExists(playListData.ProgramType, newName))
            error = "Program_NameExists";
        if (error != null)
        {
            // Puts the stored name back into the row the user typed over.
            model.Name = playListData.Name;
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(error), ResultType.Error);
            return;
        }

        // The new name is set on the loaded data before storing, and the row is reverted to the
        // old name when storing fails.
        var oldName = playListData.Name;
        playListData.Name = newName;
        if (!NormalSingleton<PlayListService>.Instance.UpdatePlayList(playListData))
        {
            model.Name = oldName;
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Error);
            return;
        }
        RenamePlayListNameAction?.Invoke(uuid, newName);
        // The edit page only needs the new data when the renamed program is the one that is open.
        if (ReferenceEquals(model, SelectedPlayList))
            UpdatePlayListModelAction?.Invoke(playListData);
        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"));
    }

    /// <summary>
    /// 复制节目，名称为“原名_副本N”（N 为已用最大号加一），新节目放在顶部并选中
    /// </summary>
    private void CopyPlayList(string uuid)
    {
        var playListData = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(uuid);
        if (playListData == null)
            return;
        // Example, with the resource text written as Copy: from "Show" the prefix is "Show_Copy".
        // If rows "Show_Copy1" and "Show_Copy3" exist, max is 3 and the copy is named
        // "Show_Copy4". Rows whose suffix is not a number count as 0.
        var prefix = playListData.Name + "_" + ResourceDictionaryManager.GetResource("Program_DuplicateText");
        var max = PlayLists.Select(x => x.Name.StartsWith(prefix) && int.TryParse(x.Name[prefix.Length..], out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        playListData.Name = prefix + (max + 1);
        // ref lets the service replace playListData, and the new row is built from whatever it
        // holds afterwards.
        if (!NormalSingleton<PlayListService>.Instance.CopyPlayList(ref playListData))
        {
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_CopyFailed"), ResultType.Error);
            return;
        }
        var model = CreateItem(playListData);
        PlayLists.Insert(0, model);
        SelectedPlayList = model;
        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_CopySuccess"));
    }

    #endregion

    #region 删除

    private ICommand _deleteCommand;

    /// <summary>
    /// 删除勾选的节目
    /// </summary>
    public ICommand DeleteCommand =>
        _deleteCommand ??= new DelegateCommand<object>(_ => DeletePlayLists(PlayLists?.Where(x => x.IsSelected).ToList() ?? []), _ => true);

    /// <summary>
    /// 有非空节目时先确认，删除后选中剩下的第一个
    /// </summary>
    private void DeletePlayLists(List<ProgramItemModel> models)
    {
        // With nothing checked there is no prompt and no message.
        if (models.Count == 0)
            return;

        void Delete()
        {
            var allDeleted = true;
            // Rows leave the list only when their stored program was deleted, and any failure
            // turns the final message into the failure message.
            foreach (var model in models)
            {
                if (NormalSingleton<PlayListService>.Instance.DeletePlayList(model.Uuid))
                    PlayLists.Remove(model);
                else
                    allDeleted = false;
            }
            IsShowProgramNone = PlayLists.Count == 0;
            // Selection moves to the first remaining row only when the selected row was removed.
            if (SelectedPlayList == null || !PlayLists.Contains(SelectedPlayList))
            {
                SelectedPlayList = PlayLists.FirstOrDefault();
                if (SelectedPlayList == null)
                    LoadEditPageAction?.Invoke(null, null, 0, null);
            }
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(allDeleted ? "Common_DeleteSuccess" : "Common_DeleteFailed"),
                allDeleted ? ResultType.Success : ResultType.Error);
        }

        // When every program is empty according to CheckProgramIsNull, the delete happens without
        // asking.
        if (models.All(x => NormalSingleton<PlayListService>.Instance.CheckProgramIsNull(x.Uuid)))
        {
            Delete();
            return;
        }
        var dialogWindow = new DialogWindow(true);
        // Deletion runs only from ConfirmCallback, after the user confirms; if the dialog's
        // DataContext is not the expected type, nothing is shown or deleted.
        if (dialogWindow.DataContext is DialogBoxViewModel dialogBoxViewModel)
        {
            dialogBoxViewModel.SetDialogType(DialogType.Warn);
            // For one program the message names it in quotes; for several it is a generic message.
            dialogBoxViewModel.Content = models.Count == 1
                ? string.Format(ResourceDictionaryManager.GetResource("Program_DeleteTip1") ?? "", "\"" + models[0].Name + "\"")
                : ResourceDictionaryManager.GetResource("Program_DeleteTip3");
            dialogBoxViewModel.ContentTip = ResourceDictionaryManager.GetResource("Program_DeleteTip2");
            dialogBoxViewModel.TipsVisibility = System.Windows.Visibility.Visible;
            dialogBoxViewModel.ConfirmCallback = Delete;
            dialogWindow.ShowDialog();
        }
    }

    #endregion

    #region 导出到 U 盘

    /// <summary>
    /// 选文件夹（从上次导出的位置开始），没选时为 null
    /// </summary>
    private static string PickFolder(string titleKey)
    {
        // The picker starts in the last export folder if it still exists, otherwise on the
        // desktop.
        var lastPath = SharePreference.GetInstance("EvtavoSharePreference.json").GetValue(ConfigKey_LastProgramExportPath);
        var dlg = new CommonOpenFileDialog
        {
            Title = ResourceDictionaryManager.GetResource(titleKey),
            IsFolderPicker = true,
            Multiselect = false,
            InitialDirectory = string.IsNullOrEmpty(lastPath) || !Directory.Exists(lastPath)
                ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                : lastPath,
        };
        // A cancelled dialog or a folder that no longer exists gives null and leaves the
        // preference unchanged.
        if (dlg.ShowDialog() != CommonFileDialogResult.Ok || !Directory.Exists(dlg.FileName))
            return null;
        SharePreference.GetInstance("EvtavoSharePreference.json").SetValue(ConfigKey_LastProgramExportPath, dlg.FileName);
        return dlg.FileName;
    }

    /// <summary>
    /// 在后台跑导出，进度窗可取消；结束后关窗并提示
    /// </summary>
    private static void RunWithProgress(string titleKey, string runningKey, string successKey,
        Func<Action<ProgressStatus, int, string>, CancellationToken, bool> work)
    {
        // One token source serves both the window's cancel button and the queued work, and it is
        // disposed in the completion continuation.
        var cts = new CancellationTokenSource();
        var progressWindow = new ProgressWindow
        {
            WindowTitle = ResourceDictionaryManager.GetResource(titleKey),
            StaticText = ResourceDictionaryManager.GetResource(runningKey),
            IsCancelButtonVisible = true,
        };
        progressWindow.CancelCommand = new RelayCommand(_ => cts.Cancel());
        string error = null;
        // Runs on the worker: a Failed report only records its message for the final error box,
        // while other reports post the overall progress to the window.
        Action<ProgressStatus, int, string> updateProgress = (status, progress, message) =>
        {
            if (status == ProgressStatus.Failed)
            {
                error = message;
                return;
            }
            UiDispatcherProvider.Post(() => progressWindow.ProgressValue = (int)ImportExportShared.CalculateOverallProgress(status, progress));
        };
        BackgroundTaskQueue.Instance.RunAsync(token => work(updateProgress, token), TaskPriority.Medium, cts.Token)
            .ContinueWith(task => UiDispatcherProvider.Post(() =>
            {
                if (progressWindow.IsVisible)
                    progressWindow.Close();
                // Success requires the task to finish without fault or cancellation and return
                // true.
                var success = task.IsCompletedSuccessfully && task.Result;
                // Success shows successKey. A failure shows the reported message or a generic one,
                // except after the user cancelled, when nothing is shown.
                if (success)
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(successKey));
                else if (!cts.IsCancellationRequested)
                    ResultBox.Instance.ShowResult(error ?? ResourceDictionaryManager.GetResource("Program_Export_Failed"), ResultType.Error);
                cts.Dispose();
            }));
        // Modal, so this call blocks until the continuation or the user closes the window.
        progressWindow.ShowDialog();
    }

    private async Task ExportPlayListAsync(string uuid)
    {
        // 编辑页里未保存的美化内容先落盘
        if (EnsureHtmlEditorPersistedBeforeExport != null && !await EnsureHtmlEditorPersistedBeforeExport())
            return;
        var playListData = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(uuid);
        // For an unknown program there is no folder picker and nothing is exported.
        var selectedPath = playListData == null ? null : PickFolder("Program_EditExport");
        if (selectedPath == null)
            return;
        // The device is captured now, so a device switch during the export doesn't change the
        // target.
        var device = _deviceModel;
        RunWithProgress("Program_EditExport", "Program_Export_Running", "Program_Export_SuccessTip",
            (updateProgress, token) => PlayListExportBLL.ExportPlayList(playListData, device, selectedPath, false, updateProgress, token));
    }

    #endregion
}
