using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using AngleSharp.Text;
using BLL.Program;
using Microsoft.WindowsAPICodePack.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brireria.Base.DB;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Config;
using Brireria.Core.Device.Model.Device;
using Brireria.Core.Program;
using Brireria.Core.Program.CloudServerAdapter.Helper;
using Brireria.Core.Program.CloudServerAdapter.Models;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.ProgramCheck;
using Brireria.Core.Program.ProgramCheck.Models;
using Brireria.UI.Cloud;
using Brireria.UI.Cloud.AIAgent;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Common.ViewModel.TreeView.EleByPyj;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.DataAccess;
using Brireria.UI.Program.DownloadManager;
using Brireria.UI.Program.DownloadManager.Enums;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.ProgramEditor.Helper;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.UI.Program.Service;
using Brireria.UI.Program.Service.NoScrenn;
using Brireria.UI.Program.View;
using Brireria.UI.Program.View.AIAgent;
using Brireria.UI.Program.View.BottomTab;
using Brireria.UI.Program.View.DialogWindows;
using Brireria.UI.Program.View.MyContainerCanvas;
using Brireria.UI.Program.View.MyContainerCanvas.ContainerCanvasTurn;
using Brireria.UI.Program.View.MyContainerCanvas.Widget;
using Brireria.UI.Program.View.MyContainerCanvas.Widget.Interfaces;
using Brireria.UI.Program.View.VideoControll;
using Brireria.UI.Program.ViewModel.BottomTab;
using Brireria.UI.Program.ViewModel.DialogWindows;
using Brireria.UI.Program.Window;
using Brireria.UI.TaskCenter.TaskCenterServices;
using brireria.Core.Device.Model.Device;
using brireria.Core.Program;
using qt;

namespace Brireria.UI.Program.ViewModel;

/// <summary>
///     节目编辑窗体
/// </summary>
public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost,
    IAiOverlayHost, IAiBeautifyPageDurationSource
{
    /// <summary>
    /// AI智能体窗口关闭回调
    /// </summary>
    private void OnAiAgentWindowClosed(object sender, EventArgs e)
    {
        if (sender is AiAgentWindow window)
        {
            // Unsubscribes so the closed window holds no reference back to this view model.
            window.Closed -= OnAiAgentWindowClosed;
        }
        aiAgentWindow = null;
    }
    
    /// <summary>
    /// AI生图/视频编辑产出回调：插入画布（画布已有选中容器则替换素材，否则创建新容器）
    /// </summary>
    private async Task OnAiAddToCanvasCallback(string mediaType, string mediaurl, WidgetContainerData container, WidgetData widgetItem, bool isAiGenerated)
    {
        // Without an import callback nothing is downloaded and no window opens.
        if (ImportFileAction == null) return;

        var (finalPath, closeProgressWindow, ct) = await DownloadMedia(mediaurl, mediaType);
        if (finalPath == null)
        {
            NLogHelper.LogInfo(LogModuleType.AIOperation, "AI生图/媒体下载已取消,跳过加画布");
            return;
        }

        if (string.IsNullOrEmpty(finalPath))
        {
            closeProgressWindow?.Invoke();
            ResultBox.Instance.ShowResult(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("CloudServer_AddFail"), ResultType.Error, 3);
            return;
        }

        try
        {
            await AddAiMediaToCanvasAsync(mediaType, container, widgetItem, isAiGenerated, finalPath, ct);
        }
        finally
        {
            // The progress window stays open during import and placement. It is closed even if
            // they throw.
            closeProgressWindow?.Invoke();
        }
    }

    private async Task AddAiMediaToCanvasAsync(string mediaType, WidgetContainerData container, WidgetData widgetItem, bool isAiGenerated, string mediaPath, CancellationToken downloadCt)
    {
        var widgetMediaStore = await ImportFileAction(mediaPath);
        if (widgetMediaStore == null) return;

        // The download token is checked again after import, because the user can cancel while the
        // import runs.
        if (downloadCt.IsCancellationRequested)
        {
            NLogHelper.LogInfo(LogModuleType.AIOperation, "AI生图:导入完成但用户已取消,跳过加画布");
            return;
        }

        if (isAiGenerated)
        {
            widgetMediaStore.IsAiGenerated = true;
            // Stores the AI flag on the media store itself, not only on the widget.
            MediaStoreManager.GetInstance().UpdateMediaStore(widgetMediaStore);
            NLogHelper.LogDebug(LogModuleType.AICanvas, $"【AI水印】AI编辑添加到画布 type={mediaType} aiGenerated=true");
        }

        // 如果 widgetItem 不为 null，说明是替换现有 widget 的媒体（无论是否选中容器）
        // 如果 widgetItem 为 null，说明是新增 widget，才会创建新容器
        if (widgetItem != null)
        {
            // 替换现有 widget 的媒体
            widgetItem.AiGenerated = isAiGenerated ;
        }

        // A new container is created unless a widget was given and the passed container is still
        // the selected one.
        if (widgetItem == null|| ContainerSelected != container || ContainerSelected == null)
        {
            // 使用MessageCenter消息创建新容器
            OnAddMediaToScreenAction(null, new global::Base.MessageCenter.MessageEventArgs("AddMediaToScreenMessage", widgetMediaStore, null, null, null));
        }
        else
        {
            if ("image".Equals(mediaType, StringComparison.OrdinalIgnoreCase))
            {
                // Without a stored MD5, the hash is computed from the file. DataSource becomes
                // hash plus extension, for example "<md5>.png".
                var md5 = string.IsNullOrEmpty(widgetMediaStore.Md5) ? FileManager.GetMD5WithFilePath(widgetMediaStore.FilePath, true) : widgetMediaStore.Md5;
                var extension = Path.GetExtension(widgetMediaStore.FilePath);
                widgetItem.OriginalDataSource = widgetMediaStore.FilePath;
                widgetItem.DataSource = md5 + extension;
                widgetItem.Name = widgetMediaStore.FileName;
                widgetItem.ShowPic = widgetMediaStore.ThumbnailPath;

                // 获取 widget 预览控件
                WidgetPreviewBase widgetPreview = null;
                widgetPreview = PreviewManager.Instance.GetWidgetPreview(widgetItem.Uuid.ToString());
                NLogHelper.LogDebug(LogModuleType.AICanvas,$"【AI水印】AI替换画布素材 uuid={widgetItem.Uuid} aiGenerated={widgetItem.AiGenerated} previewType={widgetPreview?.GetType().Name}");
                // Only these three preview types are refreshed. Any other preview keeps its old
                // source.
                switch (widgetPreview)
                {
                    case VideoThumbWidgetPreview vp:
                        vp.SetWidgetSource(widgetMediaStore.ThumbnailPath, widgetItem.AiGenerated);
                        break;
                    case GifWidgetPreview gp:
                        gp.SetWidgetSource(widgetMediaStore.ThumbnailPath, widgetItem.AiGenerated);
                        break;
                    case PictureWidgetPreview pp:
                        pp.SetWidgetSource(MediaPreviewSourceHelper.ResolvePicturePreviewSource(widgetMediaStore.FilePath,widgetMediaStore.ThumbnailPath), widgetItem.AiGenerated);
                        break;

                }
              
           
            }
            else
            {
                //mediaType == "video"
                var toReplaceContainerPreview = container == null ? null : PreviewManager.Instance.GetContainerPreview(container.Uuid.ToString());
                //标志当前该容器没有播放窗口和控件，就不应该替换了
                if (toReplaceContainerPreview == null || toReplaceContainerPreview.GetId() == IntPtr.Zero)
                {
                    // A preview whose native handle is IntPtr.Zero cannot host a widget. The
                    // return comes before widgetItem is modified.
                    NLogHelper.LogWarn(LogModuleType.AICanvas, $"AI replace skipped: no active container preview uuid={container?.Uuid}");
                    return;
                }

                var md5 = string.IsNullOrEmpty(widgetMediaStore.Md5) ? FileManager.GetMD5WithFilePath(widgetMediaStore.FilePath, true) : widgetMediaStore.Md5;
                var extension = Path.GetExtension(widgetMediaStore.FilePath);
                widgetItem.OriginalDataSource = widgetMediaStore.FilePath;
                widgetItem.DataSource = md5 + extension;
                widgetItem.Name = widgetMediaStore.FileName;
                widgetItem.ShowPic = widgetMediaStore.ThumbnailPath;


                // Replaced media always turns the widget into a stream_media video, whatever its
                // type was before.
                widgetItem.RealType = "video";
                widgetItem.Type = WidgetType.stream_media.ToString();



                // 获取 widget 预览控件
                var previewWidget = PreviewManager.Instance.GetWidgetPreview(widgetItem.Uuid.ToString());
                // 如果 previewWidget 为 null,说明容器中没有这个 widget，跳过替换
                if (previewWidget == null || container == null)
                {
                    NLogHelper.LogInfo(LogModuleType.AIOperation, $"OnAiAddToCanvasCallback replace previewWidget or containerSelected is null {previewWidget} {container}");
                    return;
                }

                // The old preview is disposed first so the re-added one under the same Uuid is not
                // duplicated.
                PreviewManager.Instance.DisposeWidgetPreview(widgetItem.Uuid.ToString(),"");
                AddWidgetPreview(toReplaceContainerPreview.GetId(), widgetItem, refresh: true, isIconRequestUpdate: true);
            }
        }
    }

    /// <summary>
    /// 下载AI媒体文件并显示进度条
    /// - 先检查本地缓存（Temp/AiEdit），相同URL直接返回
    /// </summary>
    private async Task<(string path, Action closeProgressWindow, CancellationToken ct)> DownloadMedia(string type, string sourceUrl)
    {
        // 1. 检查本地缓存
        var cachePath = AiCommonHelper.FindCachedAiFile(Path.GetFileName(sourceUrl), type);
        // A cache hit opens no window. It returns no close action and a token that is never
        // cancelled.
        if (cachePath != null)
        {
            NLogHelper.LogInfo(LogModuleType.AIOperation, $"AI:命中本地Temp缓存 路径={cachePath}");
            return (cachePath, null, CancellationToken.None);
        }

        // 2. 关闭上一次的进度窗口
        var previousWindow = AiCommonHelper.previousWindow;
        // Only one progress window is kept. The previous one is closed before the next download
        // starts.
        if (previousWindow != null)
        {
            previousWindow?.Close(1);
            AiCommonHelper.previousWindow = null;
        }

        // 3. 打开新窗口
        var cts = new CancellationTokenSource();
        var ct = cts.Token;
        var ts = new TaskCompletionSource<string>();
        // Each call bumps the shared generation. A download that finishes after a newer call has
        // started sees a different value, deletes its file and reports the cancel marker.
        int generation = Interlocked.Increment(ref AiCommonHelper.downloadGeneration);

        string downloadStatusText = Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("TrackingPoint_9492b36f");
        string downloadingText = Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("TrackingPoint_fc9005f2");
        string retryText = Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("TrackingPoint_64741e95");
        string cancelSpeedText = Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("TrackingPoint_c2788deb");
        bool hasShownOverlay = false;
        bool isImage = type.ToLower().Equals("image");

        var progressWindow = TipsMessageWindow.ShowWithProgress(async f =>
        {
            // Looked up again inside the worker because a file may have been cached since the
            // window opened.
            var cachedPath = AiCommonHelper.FindCachedAiFile(Path.GetFileName(sourceUrl), type);
            if (ct.IsCancellationRequested)
            {
                NLogHelper.LogInfo(LogModuleType.AIOperation, "AI编辑-用户取消下载");
                cts.Cancel();
                ts.TrySetResult(cts.Token.ToString());
                return;
            }
            // CompareExchange with 0,0 only reads the generation atomically. A cached file is used
            // only if no newer download has started.
            if (cachedPath != null && Interlocked.CompareExchange(ref AiCommonHelper.downloadGeneration, 0, 0) == generation)
            {
                ts.SetResult(cachedPath);
                try
                {
                    NLogHelper.LogInfo(LogModuleType.AIOperation, $"AI编辑-菊花界面成功加载到画布 {cachedPath}");
                    // The generation is bumped again after success, so a later pass of this worker
                    // for the same window counts as stale.
                    Interlocked.Increment(ref AiCommonHelper.downloadGeneration);
                    AiCommonHelper.previousWindow.Close();
                    AiCommonHelper.previousWindow = null;
                }
                catch (Exception ex)
                {
                    NLogHelper.LogInfo(LogModuleType.AIOperation, $"AI编辑-菊花界面加载到画布 异常error={ex.Message}");
                }
                return;
            }
            // Passed on only for images, and only when the compressed source pair reported a soft
            // cache hit.
            bool imageCompressed = isImage && AiCommonHelper.CompressMaterialPair is { SourceSoftCacheHit: true };
            string downloaded = await AiCommonHelper.AiDownloadWithSourceFallbackAsync(type, sourceUrl, true, f, ct, imageCompressed);
            // A stale download's file is removed so it is not picked up by a later cache lookup.
            // ts is completed before the throw so the awaiting caller is not left waiting.
            if (Interlocked.CompareExchange(ref AiCommonHelper.downloadGeneration, 0, 0) != generation && downloaded != null)
            {
                if (File.Exists(downloaded))
                {
                    try
                    {
                        File.Delete(downloaded);
                        NLogHelper.LogInfo(LogModuleType.AIOperation, $"AI:generation mismatch 删除残留文件 path={downloaded} gen={generation}");
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogInfo(LogModuleType.AIOperation, $"AI:generation mismatch 删除失败 path={downloaded} ex={ex.Message}");
                    }
                }
                ts.TrySetResult(cts.Token.ToString());
                throw new Exception("download generation mismatch");
            }
            NLogHelper.LogInfo(LogModuleType.AIOperation, $"AI编辑-菊花界面成功加载到画布返回最终流媒体的路径{downloaded}");
            ts.TrySetResult(downloaded);
        }, new TipsMessageArgs
        {
            Message = downloadStatusText,
            SubTextFormatter = percent => string.Format(AiCommonHelper.OverlayPercentFormat, percent),
            MaxWidth = 420,
            ConfirmText = retryText,
            CancelText = cancelSpeedText,
            CancelAction = () =>
            {
                cts.Cancel();
                ts.TrySetResult(cts.Token.ToString());
            },
            ShowLottieAnimation = true,
            Callback = f =>
            {
                // The input-blocking overlay is shown once per download, however many times the
                // callback fires.
                if (!hasShownOverlay)
                {
                    AiCommonHelper.ShowGlobalInputBlockOverlay(aiAgentWindow, downloadingText);
                    hasShownOverlay = true;
                }
            },
            IsGifType = isImage
        });

        NLogHelper.LogInfo(LogModuleType.AIOperation, "AI编辑-菊花界面开始下载");
        AiCommonHelper.previousWindow = progressWindow;

        // 监听窗口关闭，确保异步下载任务退出
        var window = Window.GetWindow(progressWindow);
        bool windowClosed = false;
        if (window != null)
        {
            // Closing the window by any route cancels the download and completes ts, so
            // DownloadMedia always returns.
            window.Closed += (s, e) =>
            {
                windowClosed = true;
                cts.Cancel();
                ts.TrySetResult(cts.Token.ToString()); // 确保 Task 完成
            };
        }

        // 用户手动关闭窗口直接终止后续逻辑
        var waitCloseTask = Task.Run(async () =>
        {
            while (progressWindow.IsVisible && !windowClosed)
            {
                await Task.Delay(200, ct);
            }
        }, ct);

        // Whichever finishes first wins. Every cancel route completes ts with
        // cts.Token.ToString(), which is the CancellationToken type name, and that string is the
        // marker checked below.
        var result = await Task.WhenAny(ts.Task, waitCloseTask);
        var resultPath = result == ts.Task ? await ts.Task : cts.Token.ToString();

        // A marker result returns a null path. The caller treats null as a user cancel and an
        // empty string as a failed download.
        if (resultPath == cts.Token.ToString())
        {
            NLogHelper.LogInfo(LogModuleType.AIOperation, "AI编辑-用户关闭了下载窗口，停止后续操作");
            return (null, () => progressWindow?.Close(0), ct);
        }

        // Cancellation that arrives after a real path was produced throws
        // OperationCanceledException to the caller instead of returning the path.
        ct.ThrowIfCancellationRequested();
        return (resultPath, () => progressWindow?.Close(0), ct);
    }

    /// <summary>
    /// 节目编辑埋点上报
    /// </summary>
    private void TrackMediaEdit(MediaTypeManagerOperationType operationType, string pageName = "", string value = "")
    {
        var programName = PlayListModel?.Name ?? string.Empty;
        ProgramEditTrackingHelper.Track(operationType, programName, pageName, value);
    }

    /// <summary>
    /// 发布时按节目结构上报各页面的时长和重复次数
    /// </summary>
    private static void TrackPublishMediaType(PlayListData playListData)
    {
        // A null or empty page list reports nothing.
        if (playListData?.SceneItems == null || playListData.SceneItems.Count == 0) return;
        var pages = new System.Collections.Generic.List<PublishPageMediaTrackItem>();
        int pageIndex = 0;
        foreach (var scene in playListData.SceneItems)
        {
            pageIndex++;
            // Unnamed pages use a 1-based index, so the third unnamed page becomes "页面3".
            string pageName = string.IsNullOrWhiteSpace(scene.Page?.Name) ? $"页面{pageIndex}" : scene.Page.Name;
            // A null duration is sent as 0, for example {"cc":0,"zdspcs":2}.
            string valueJson = Newtonsoft.Json.JsonConvert.SerializeObject(new { cc = scene.Duration ?? 0, zdspcs = scene.RepeatCount });
            pages.Add(new PublishPageMediaTrackItem { PageName = pageName, Value = valueJson });
        }
        PublishMediaTypeTrackingHelper.TrackOnPublish(playListData.Name ?? string.Empty, pages);
    }

    public class CountdownResult
    {
        public int Number { get; set; }
        public string BeforeNumber { get; set; }
        public string AfterNumber { get; set; }
    }

    /// <summary>
    /// 错误信息是否属于当前选中的容器
    /// </summary>
    /// <param name="widgetErrorInfo">错误信息</param>
    private bool IsMatchErrorData(SingleErrorData widgetErrorInfo)
    {
        Guid containerUuid = widgetErrorInfo.WidgetContainerUuid;

        // Returns false when no container is selected.
        return containerUuid == ContainerSelected?.Uuid;
    }

    /// <summary>
    /// 是否为当前选中的页面
    /// </summary>
    /// <param name="sceneData"></param>
    /// <returns></returns>
    private bool IsCurrentPageSelected(SceneData sceneData)
    {
        // Matches by page name, so pages sharing a name all count as selected. Throws
        // NullReferenceException when no page is selected.
        return sceneData.Page.Name.Equals(_selectedSceneListItem.Page.Name);
    }
}
