/*
 * Takes media produced by the AI agent, downloads and imports it, then either adds it to the
 * screen as a new container or swaps it into an existing widget. It also handles the agent
 * window's close event and reports program-edit and publish tracking data, and it answers whether
 * an error or a page matches the current selection. The download callback hands the local path and
 * a cancellation token to the canvas step. That step checks the token again after import, then
 * chooses between creating a container and replacing media in place.
 */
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
using BLL.Program;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brireria.Base.DB;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.ProgramCheck;
using Brireria.Core.Program.ProgramCheck.Models;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.UI.Program.View;
using Brireria.UI.Program.View.BottomTab;
using Brireria.UI.Program.ViewModel.BottomTab;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Cloud.AIAgent;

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
        // The sender is type-checked so the handler is detached only from a real agent window;
        // clearing the field afterwards lets the next open create a fresh window.
        if (sender is AiAgentWindow window)
        {
            window.Closed -= OnAiAgentWindowClosed;
        }
        aiAgentWindow = null;
    }
    
    /// <summary>
    /// AI生图/视频编辑产出回调：插入画布（画布已有选中容器则替换素材，否则创建新容器）
    /// </summary>
    private async Task OnAiAddToCanvasCallback(string mediaType, string mediaurl, WidgetContainerData container, WidgetData widgetItem, bool isAiGenerated)
    {
        // Without an import delegate the media could not become a media store, so nothing is
        // downloaded at all.
        if (ImportFileAction == null) return;

        // The tuple carries the local path, a callback that closes the progress window, and the
        // token that the canvas step checks again after import.
        var (finalPath, closeProgressWindow, ct) = await DownloadMedia(mediaurl, mediaType);
        // A null path means the user cancelled the download, which is only logged; an empty path,
        // handled next, means the download failed.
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

        // The finally block closes the progress window even when importing or placing the media
        // throws.
        try
        {
            await AddAiMediaToCanvasAsync(mediaType, container, widgetItem, isAiGenerated, finalPath, ct);
        }
        finally
        {
            closeProgressWindow?.Invoke();
        }
    }

    private async Task AddAiMediaToCanvasAsync(string mediaType, WidgetContainerData container, WidgetData widgetItem, bool isAiGenerated, string mediaPath, CancellationToken downloadCt)
    {
        // Importing can take a while, so cancellation is checked again after it rather than only
        // before.
        var widgetMediaStore = await ImportFileAction(mediaPath);
        if (widgetMediaStore == null) return;

        if (downloadCt.IsCancellationRequested)
        {
            NLogHelper.LogInfo(LogModuleType.AIOperation, "AI生图:导入完成但用户已取消,跳过加画布");
            return;
        }

        // The AI flag is saved back through the store manager so the watermark marker persists
        // with the media record, not only on this widget.
        if (isAiGenerated)
        {
            widgetMediaStore.IsAiGenerated = true;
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

        // A new container is created when there is no widget to replace, nothing is selected, or
        // the selection has moved to a different container since the request started. Replacement
        // happens only when the given widget's container is still the selected one.
        if (widgetItem == null|| ContainerSelected != container || ContainerSelected == null)
        {
            // 使用MessageCenter消息创建新容器
            OnAddMediaToScreenAction(null, new global::Base.MessageCenter.MessageEventArgs("AddMediaToScreenMessage", widgetMediaStore));
        }
        else
        {
            // For images the widget data is rewritten and the existing preview is updated in
            // place. Video thumbnails and GIFs take the thumbnail path, pictures take a resolved
            // source, and other preview types are left unchanged.
            if ("image".Equals(mediaType, StringComparison.OrdinalIgnoreCase))
            {
                // The data source is the content hash plus the file extension, for example hash
                // "abc" and extension ".png" give "abc.png". The hash is computed from the file
                // only when the store has none.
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
                    // A zero native handle means the container has no live playback window, so a
                    // video widget could not be hosted in it.
                    NLogHelper.LogWarn(LogModuleType.AICanvas, $"AI replace skipped: no active container preview uuid={container?.Uuid}");
                    return;
                }

                var md5 = string.IsNullOrEmpty(widgetMediaStore.Md5) ? FileManager.GetMD5WithFilePath(widgetMediaStore.FilePath, true) : widgetMediaStore.Md5;
                var extension = Path.GetExtension(widgetMediaStore.FilePath);
                widgetItem.OriginalDataSource = widgetMediaStore.FilePath;
                widgetItem.DataSource = md5 + extension;
                widgetItem.Name = widgetMediaStore.FileName;
                widgetItem.ShowPic = widgetMediaStore.ThumbnailPath;


                // Both the real type and the widget type are switched to video and stream media,
                // because the replaced widget may have held an image.
                widgetItem.RealType = "video";
                widgetItem.Type = MediaTypeEnum.STREAM_MEDIA.ToString();



                // 获取 widget 预览控件
                var previewWidget = PreviewManager.Instance.GetWidgetPreview(widgetItem.Uuid.ToString());
                // 如果 previewWidget 为 null,说明容器中没有这个 widget，跳过替换
                if (previewWidget == null || container == null)
                {
                    NLogHelper.LogInfo(LogModuleType.AIOperation, $"OnAiAddToCanvasCallback replace previewWidget or containerSelected is null {previewWidget} {container}");
                    return;
                }

                // The old preview is disposed before the new one is added because both use the
                // same widget uuid as their key.
                PreviewManager.Instance.DisposeWidgetPreview(widgetItem.Uuid.ToString(),"");
                AddWidgetPreview(toReplaceContainerPreview.GetId(), widgetItem);
            }
        }
    }

    /// <summary>
    /// 节目编辑埋点上报
    /// </summary>
    private void TrackMediaEdit(MediaTypeManagerOperationType operationType, string pageName = "", string value = "")
    {
        // A missing playlist model reports an empty program name instead of failing.
        var programName = PlayListModel?.Name ?? string.Empty;
        ProgramEditTrackingHelper.Track(operationType, programName, pageName, value);
    }

    /// <summary>
    /// 发布时按节目结构上报各页面的时长和重复次数
    /// </summary>
    private static void TrackPublishMediaType(PlayListData playListData)
    {
        // Nothing is reported for a playlist that is null or has no scenes.
        if (playListData?.SceneItems == null || playListData.SceneItems.Count == 0) return;
        var pages = new System.Collections.Generic.List<PublishPageMediaTrackItem>();
        int pageIndex = 0;
        foreach (var scene in playListData.SceneItems)
        {
            pageIndex++;
            // Unnamed pages get a 1-based default name. For example, an unnamed second scene with
            // no duration and a repeat count of 3 becomes "页面2" with value {"cc":0,"zdspcs":3}.
            string pageName = string.IsNullOrWhiteSpace(scene.Page?.Name) ? $"页面{pageIndex}" : scene.Page.Name;
            string valueJson = Newtonsoft.Json.JsonConvert.SerializeObject(new { cc = scene.Duration ?? 0, zdspcs = scene.RepeatCount });
            pages.Add(new PublishPageMediaTrackItem { PageName = pageName, Value = valueJson });
        }
        PublishMediaTypeTrackingHelper.TrackOnPublish(playListData.Name ?? string.Empty, pages);
    }

    /// <summary>
    /// Plain holder for a number together with the text placed before and after it.
    /// </summary>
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

        // Comparing a Guid with a nullable Guid that is null gives false, so no error matches when
        // no container is selected.
        return containerUuid == ContainerSelected?.Uuid;
    }

    /// <summary>
    /// 是否为当前选中的页面
    /// </summary>
    /// <param name="sceneData"></param>
    /// <returns></returns>
    private bool IsCurrentPageSelected(SceneData sceneData)
    {
        // Pages are matched by name with an ordinal, case-sensitive comparison, so two pages that
        // share a name both count as selected.
        return sceneData.Page.Name.Equals(_selectedSceneListItem.Page.Name);
    }
}
