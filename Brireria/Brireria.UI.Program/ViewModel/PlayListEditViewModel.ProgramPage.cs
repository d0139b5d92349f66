/*
 * Two pieces are combined here: a partial PlayListEditViewModel method that fetches an
 * AI-generated image or other media into a local cache behind a cancellable modal progress window,
 * and ProgramPageViewModel, which links the left-side local program list to the shared playlist
 * editor view model. DownloadMedia first returns an existing local file. Otherwise it supersedes
 * any earlier download, creates a new token source, generation number and completion source,
 * starts the HTTP download, and awaits whichever of the response callback or the cancel button
 * resolves first. ProgramPageViewModel wires the list's callbacks to the editor in OnLoaded, adds
 * device-specific links in ActivateDevice, and detaches the ProgramChanged subscription in
 * OnUnLoad.
 */
using System.Net.Http;
using Brireria.Base.Network.Http;
using System.Windows.Threading;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;
using Brireria.Base.Uitls;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Device;
using Brireria.Core.Program;
using Brireria.Core.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.TaskCenter;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.ViewModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Xml.Serialization;
using Color = System.Windows.Media.Color;
using Image = System.Drawing.Image;
using Point = System.Windows.Point;
using Timer = System.Timers.Timer;
using Brireria.UI.Cloud.AIAgent;
using Brireria.UI.Program.ViewModel.LeftProgramList;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel
    {
        /// <summary>
        /// 下载AI生图/媒体到本地缓存，已存在时直接返回本地路径；下载期间显示可取消的进度窗。
        /// </summary>
        private async Task<(string, Action, CancellationToken)> DownloadMedia(string sourceUrl, string type)
        {
            // The comparison ignores case, so "Image" and "IMAGE" both take the image branch;
            // every other type string is handled as generic media.
            bool isImage = "image".Equals(type, StringComparison.OrdinalIgnoreCase);
            if (isImage)
            {
                // When an image is already finalized locally, it is returned with a null close
                // action and a default token, so callers must accept a null Action.
                string existingPath = DownloadHelper.TryGetExistingAiImagePath(sourceUrl);
                if (!string.IsNullOrEmpty(existingPath) && FileHelper.IsExistFile(existingPath))
                    return (existingPath, null, default(CancellationToken));
            }
            else
            {
                // Non-image media are downloaded directly to their final path, so a file already
                // at that path counts as a cache hit.
                string mediaPath = DownloadHelper.GetAiMediaDownloadPath(type, sourceUrl, null);
                if (FileHelper.IsExistFile(mediaPath))
                    return (mediaPath, null, default(CancellationToken));
            }

            // Images first land in a stable cache path and are finalized afterwards, while media
            // are written straight to their final path.
            string cachePath = isImage
                ? DownloadHelper.GetStableCacheDownloadPath(sourceUrl)
                : DownloadHelper.GetAiMediaDownloadPath(type, sourceUrl, null);
            // A cache file left by an earlier download is finalized on a worker thread. Any
            // exception is swallowed, and the method falls through to a fresh download.
            if (isImage && FileHelper.IsExistFile(cachePath))
            {
                try
                {
                    string finalPath = await Task.Run(() => DownloadHelper.FinalizeAiImageDownload(sourceUrl, cachePath));
                    if (FileHelper.IsExistFile(finalPath))
                        return (finalPath, null, default(CancellationToken));
                }
                catch
                {
                }
            }

            // 取消上一代下载
            try
            {
                // The earlier generation is cancelled before its source is disposed.
                // ObjectDisposedException is ignored because the source may already be disposed.
                this._aiDownloadCts?.Cancel();
                this._aiDownloadCts?.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
            // Resolving the previous completion source with null releases any earlier call still
            // awaiting it, and that call then returns a null path.
            this._aiDownloadTcs?.TrySetResult(null);

            // The old window is captured and the field cleared before the close is marshalled to
            // the UI dispatcher, so the field never points at a window that is closing.
            TipsMessageWindow previousWindow = this._tipsMessageWindow;
            if (previousWindow != null)
            {
                this._tipsMessageWindow = null;
                try
                {
                    UiDispatcherProvider.Invoke(() =>
                    {
                        if (previousWindow.IsLoaded)
                            previousWindow.Close();
                    }, UiDispatchPriority.Normal);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogWarn(LogModuleType.Download, "关闭上一代下载进度窗失败: " + ex.Message);
                }
            }

            CancellationTokenSource cts = new CancellationTokenSource();
            this._aiDownloadCts = cts;
            // Each callback compares this captured generation with the current field, so late
            // responses or progress from a superseded download are ignored.
            int generation = Interlocked.Increment(ref this._aiDownloadGeneration);
            CancellationToken ct = cts.Token;
            // RunContinuationsAsynchronously stops the awaiting code from running inline inside
            // the HTTP callback or cancel handler that completes the source.
            TaskCompletionSource<string> ts = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            this._aiDownloadTcs = ts;

            TipsMessageWindow progressWindow = null;

            // This local function reads progressWindow, which is assigned only after ShowModal
            // returns. It is handed back to the caller, because on success this method leaves the
            // window open.
            void CloseProgressWindow()
            {
                try
                {
                    UiDispatcherProvider.Invoke(() =>
                    {
                        if (progressWindow.IsLoaded)
                            progressWindow.Close();
                    }, UiDispatchPriority.Normal);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogWarn(LogModuleType.Download, "关闭下载进度窗失败: " + ex.Message);
                }
            }

            // On cancel, the token is cancelled, the window closed and the result set to null.
            // Callers therefore see null for cancel, an empty string for failure and a path for
            // success.
            progressWindow = TipsMessageWindow.ShowModal(Application.Current.MainWindow, () =>
            {
                NLogHelper.LogInfo(LogModuleType.Download, "用户取消AI生图/媒体下载");
                try
                {
                    cts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
                CloseProgressWindow();
                ts.TrySetResult(null);
            });
            this._tipsMessageWindow = progressWindow;

            // The status text is looked up once and reused for every progress update, starting
            // from 0 percent.
            string downloadStatusText = ResourceDictionaryManager.GetResource("TaskCenter_DownloadRunning", null);
            progressWindow.UpdateProgress(0, downloadStatusText);

            HttpsProtocol.Instance.DownloadAsync<string>(
                (HttpResponseData<string> res) =>
                {
                    // A superseded or cancelled download returns without touching ts, because the
                    // cancel handler or the next call has already resolved it with null.
                    if (generation != Volatile.Read(ref this._aiDownloadGeneration) || ct.IsCancellationRequested)
                        return;
                    // A failure yields an empty string, which keeps it distinct from the null that
                    // marks cancellation.
                    if (!res.IsSuccess)
                    {
                        ts.TrySetResult("");
                        return;
                    }
                    // If the response carries no path, the requested cache path is assumed to hold
                    // the file.
                    string downloadedPath = res.Data ?? cachePath;
                    if (!isImage)
                    {
                        ts.TrySetResult(downloadedPath);
                        return;
                    }
                    try
                    {
                        // For images, the finalized path is preferred. The downloaded path is used
                        // when finalizing produces no file or throws.
                        if (FileHelper.IsExistFile(downloadedPath))
                        {
                            string finalPath = DownloadHelper.FinalizeAiImageDownload(sourceUrl, downloadedPath);
                            ts.TrySetResult(FileHelper.IsExistFile(finalPath) ? finalPath : downloadedPath);
                        }
                        else
                        {
                            ts.TrySetResult(downloadedPath);
                        }
                    }
                    catch
                    {
                        ts.TrySetResult(downloadedPath);
                    }
                },
                sourceUrl,
                null,
                cachePath,
                "",
                (long progress, long total) =>
                {
                    // Progress is marshalled to the UI thread. For example, progress 512 of total
                    // 2048 gives (int)(512*100f/2048) = 25 percent.
                    TaskAsyncHelper.ToUiDispatcher(() =>
                    {
                        int percent = (int)(progress * 100f / total);
                        progressWindow?.UpdateProgress(percent, downloadStatusText);
                    }, true, DispatcherPriority.Normal);
                },
                null,
                ct);

            // Execution suspends here until the response callback or the cancel handler sets the
            // result. The token is returned so the caller can tell whether cancellation happened.
            string resultPath = await ts.Task;
            return (resultPath, CloseProgressWindow, ct);
        }
    }

    /// <summary>
    /// Page view model that owns the left program list view model and forwards page actions to the
    /// playlist editor obtained from the shell.
    /// </summary>
    public class ProgramPageViewModel : LifecycleViewModelBase
    {
        /// <summary>
        /// Default page source is the playlist edit page's pack URI.
        /// </summary>
        private const string PLAYLISTEDITPAGEXAMLPATH = "/Brireria;component/Brireria.UI.Program/View/PlayListEditPage.xaml";

        /// <summary>
        /// Records which editor instance currently has the list's ProgramChanged handler attached,
        /// so rewiring avoids duplicate subscriptions and unloading can detach it.
        /// </summary>
        private PlayListEditViewModel _programChangedSubscribedTarget;

        private Brireria.UI.Program.ViewModel.LeftProgramList.ProgramListUCViewModel _programListUCDataContext;

        private string _pagePath = PLAYLISTEDITPAGEXAMLPATH;
        public string PagePath
        {
            get { return this._pagePath; }

            set
            {
                SetProperty(ref _pagePath, value);
            }
        }

        public ProgramPageViewModel(bool isJT)
        {
            // isJT is passed to the list view model, and JT program selection in the list is
            // routed to the editor.
            this.ProgramListUCDataContext = new Brireria.UI.Program.ViewModel.LeftProgramList.ProgramListUCViewModel(isJT)
            {
                SelectJtProgramIdChangeAction = new Action<int>(this.SelectJtProgramIdChangeAction)
            };
        }

        /// <summary>
        /// 将左侧本地任务列表与节目编辑页的保存/复制/加载/选任务等业务逻辑关联。
        /// </summary>
        private void WireLeftListToPlayListEdit()
        {
            // 将「本地程序列表」绑定到当前节目 Shell 的业务逻辑（保存、复制、加载、预览等）。
            Brireria.UI.Program.ViewModel.LeftProgramList.LocalProgramListUCViewModel localProgramListUcVm =
                this.ProgramListUCDataContext.LocalProgramListUCDataContext;
            // Without a local list view model, nothing is wired.
            if (localProgramListUcVm == null)
                return;
            // The editor is read once and captured by the lambdas below, so these callbacks target
            // the instance that is current at wiring time. They are rebound on each OnLoaded.
            Brireria.UI.Program.ViewModel.PlayListEditViewModel editVm = this.PlaylistEditorDataContext;
            // The argument order changes here: LoadParams takes the index before screenDataChange.
            localProgramListUcVm.LoadEditPageAction = (playListData, screenDataChange, index, screenUuid) =>
            {
                editVm.LoadParams(playListData, index, screenDataChange);
            };
            localProgramListUcVm.EnsureHtmlEditorPersistedBeforeProgramSwitch = () =>
                editVm.EnsureHtmlEditorPersistedAsync(HtmlEditorPersistReason.SwitchPage);
            localProgramListUcVm.EnsureHtmlEditorPersistedBeforeExport = () =>
                editVm.EnsureHtmlEditorPersistedForExportAsync();
            localProgramListUcVm.CheckResolutionIsAdaptiveAction = (dev, playData) =>
            {
                editVm.CheckResolutionIsAdaptive(dev, playData);
            };
            // The subscription is moved only when the editor instance changes. It is first
            // detached from the old editor so the list never receives its events twice or from a
            // stale editor.
            if (!ReferenceEquals(this._programChangedSubscribedTarget, editVm))
            {
                if (this._programChangedSubscribedTarget != null)
                    this._programChangedSubscribedTarget.ProgramChanged -= localProgramListUcVm.ProgramChanged;
                editVm.ProgramChanged += localProgramListUcVm.ProgramChanged;
                this._programChangedSubscribedTarget = editVm;
            }
            localProgramListUcVm.UpdatePlayListModelAction = new Action<PlayListData>(UpdatePlayListModel);
            localProgramListUcVm.OnScreenShot = OnScreenShot;
            localProgramListUcVm.RenamePlayListNameAction = this.LoadPlayListName;
        }

        /// <summary>
        /// The login action lands on the editor. ActivateDevice later copies it to the list, so it
        /// should be set before activation.
        /// </summary>
        public void SetAction(Action action)
        {
            PlaylistEditorDataContext.LoginAction = action;
        }

        public Brireria.UI.Program.ViewModel.LeftProgramList.ProgramListUCViewModel ProgramListUCDataContext
        {
            get { return this._programListUCDataContext; }
            set
            {
                SetProperty(ref this._programListUCDataContext, value);
            }
        }

        /// <summary>
        /// Every access calls GetOrCreateShellViewModel; nothing is cached in this class.
        /// </summary>
        public PlayListEditViewModel PlaylistEditorDataContext =>
            View.PlayListEdit.GetOrCreateShellViewModel();

        private void UpdatePlayListModel(PlayListData playListData)
        {
            PlaylistEditorDataContext.UpdatePlayListModel(playListData);
        }

        public async Task OnScreenShot()
        {
            await PlaylistEditorDataContext.OnScreenShot();
        }

        public override void OnLoaded()
        {
            base.OnLoaded();
            // Wiring runs after the base lifecycle load on every load, which refreshes all the
            // list callbacks.
            WireLeftListToPlayListEdit();
        }

        private void LoadPlayListName(string uuid, string name)
        {
            PlaylistEditorDataContext.LoadPlayListName(uuid, name);
        }

        private void SelectJtProgramIdChangeAction(int programId)
        {
            PlaylistEditorDataContext.UpdateSelectedJtProgramId(programId);
        }

        /// <summary>
        /// 激活设备：加载页面并刷新左侧本地任务列表。
        /// clear=true 时先清空列表加载记录。
        /// </summary>
        public void ActivateDevice(TreeDeviceItemModel deviceItemModel, bool clear = true)
        {
            // Loading runs lazily so the list-to-editor wiring exists before a device is
            // activated.
            if (!this.IsLoaded)
                this.OnLoaded();

            if (clear)
                this.ProgramListUCDataContext.LocalProgramListUCDataContext?.ClearLoadRecord();

            // The list loads its records for the device before the editor is activated.
            this.ProgramListUCDataContext.LocalProgramListUCDataContext?.OnLoaded(deviceItemModel);

            var editVm = this.PlaylistEditorDataContext;
            editVm.ActivateDevice(deviceItemModel);
            var leftListViewModel = this.ProgramListUCDataContext.LocalProgramListUCDataContext;
            if (leftListViewModel != null)
            {
                // The editor's current LoginAction is copied by value. A later SetAction reaches
                // the list only after the next ActivateDevice.
                leftListViewModel.LoginAction = editVm.LoginAction;
                editVm.ClearRelatedProgramsAction = () => leftListViewModel.ClearRelatedPrograms();
                // The program is found by uuid in the list's PlayLists. An unknown uuid or a null
                // list does nothing.
                editVm.TopSelectedRelatedProgramAction = uuid =>
                {
                    var target = leftListViewModel.PlayLists?.FirstOrDefault(x => x.Uuid == uuid);
                    if (target != null)
                        leftListViewModel.TopSelectedRelatedProgram(target);
                };
            }

            // Timing log entry that records "-" when no device or serial is given.
            NLogHelper.LogInfo(LogModuleType.Program, $"[PerfTiming] ProgramPageViewModel.ActivateDevice hash={this.GetHashCode()} sn={deviceItemModel?.SN ?? "-"} clear={clear} hasLeftList={leftListViewModel != null}");
        }

        /// <summary>
        /// 退出节目页时调用：解除节目变更订阅并卸载左侧列表。
        /// </summary>
        public override void OnUnLoad()
        {
            // 页面未加载（如从未进入本页）时跳过清理，避免无谓操作。
            if (!this.IsLoaded)
                return;
            base.OnUnLoad();
            var listVm = this.ProgramListUCDataContext.LocalProgramListUCDataContext;
            // The handler is detached and the target cleared, so the next wiring subscribes
            // afresh.
            if (listVm != null && this._programChangedSubscribedTarget != null)
            {
                this._programChangedSubscribedTarget.ProgramChanged -= listVm.ProgramChanged;
                this._programChangedSubscribedTarget = null;
            }
            // The list view model is unloaded even when no editor subscription existed.
            if (listVm != null)
                listVm.OnUnLoad();
        }

        /// <summary>
        /// 更新UI
        /// </summary>
        public void UpdateUI()
        {

        }
    }
}
