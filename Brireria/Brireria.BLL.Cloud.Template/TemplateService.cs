/*
 * Talks to the cloud template API through one shared HttpClient. GetAsync is the single request
 * path. It adds the bearer token when one is stored and parses the {code, message, data} envelope.
 * It returns data only for HTTP 200 with code 0; otherwise it returns null with the status and
 * message. GetListAsync maps that into a list page. ApplyTemplateAsync fetches a template's
 * detail, downloads its page image and replaces one playlist page with a single full-canvas
 * picture widget. HTTP, JSON and cancellation failures handled here come back as result objects.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Brireria.Base.Log;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Program.Helper;
using Config;
using Newtonsoft.Json.Linq;

namespace Brireria.BLL.Cloud.Template;

/// <summary>
/// 云端模版：分页列表、模版详情与缩略图
/// </summary>
public interface ITemplateService
{
    Task<TemplateListResult> GetListAsync(TemplateListQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// 下载模版缩略图，返回本地文件路径；失败为 null
    /// </summary>
    Task<string?> DownloadThumbnailAsync(TemplateItem item, CancellationToken cancellationToken);

    /// <summary>
    /// 下载模版并替换节目第 sceneIndex 页的内容
    /// </summary>
    Task<TemplateApplyResult> ApplyTemplateAsync(string templateId, PlayListData playList, int sceneIndex, int canvasWidth, int canvasHeight,
        IProgress<TemplateApplyProgress>? progress, CancellationToken cancellationToken);
}

/// <summary>
/// 模版服务（地址取 CommonUrl.CloudBaseUrl，带当前云账号令牌）。应答为 {code, message, data}。
/// 应用模版：取模版详情（页面 Polotno JSON 与设计宽高），下载其页面图，页内容换成一张铺满画布的图片。
/// </summary>
public class TemplateService : ITemplateService
{
    /// <summary>
    /// A single client for all calls lets connections be reused. It has no base address, so every
    /// request passes a full URL.
    /// </summary>
    private static readonly HttpClient Http = new();

    public async Task<TemplateListResult> GetListAsync(TemplateListQuery query, CancellationToken cancellationToken)
    {
        // Every text value is URL-escaped, and a null language, region or status is sent as an
        // empty value rather than left out.
        string path = $"/template/list?page={query.Page}&pageSize={query.PageSize}&orientation={Uri.EscapeDataString(query.Orientation)}" +
                      $"&language={Uri.EscapeDataString(query.Language ?? "")}&regionCode={Uri.EscapeDataString(query.RegionCode ?? "")}&status={Uri.EscapeDataString(query.Status ?? "")}";
        var (data, status, error) = await GetAsync(path, cancellationToken).ConfigureAwait(false);
        if (data == null)
        {
            // Status is 0 when no HTTP answer arrived, so IsUnauthorized is true only for a real
            // 401 response.
            return new TemplateListResult { IsUnauthorized = status == HttpStatusCode.Unauthorized, ErrorMessage = error };
        }

        return new TemplateListResult
        {
            IsSuccess = true,
            HasMore = data.Value<bool>("hasMore"),
            Items = data["items"]?.ToObject<List<TemplateItem>>() ?? new List<TemplateItem>(),
        };
    }

    public Task<string?> DownloadThumbnailAsync(TemplateItem item, CancellationToken cancellationToken)
        => DownloadAsync(item.ThumbnailUrl, item.Id, "TemplateThumbnail", cancellationToken);

    private static async Task<string?> DownloadAsync(string url, string id, string folder, CancellationToken cancellationToken)
    {
        try
        {
            // Only HTTP and IO errors become null. Cancellation and other exceptions pass to the
            // caller.
            var bytes = await Http.GetByteArrayAsync(url, cancellationToken).ConfigureAwait(false);
            string path = CommonFolderHelper.GetConfigPath($"{id}.png", folder);
            await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
            return path;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            NLogHelper.LogWarn(LogModuleType.Template, $"模版图片下载失败 id={id} {folder}: {ex.Message}");
            return null;
        }
    }

    public async Task<TemplateApplyResult> ApplyTemplateAsync(string templateId, PlayListData playList, int sceneIndex, int canvasWidth, int canvasHeight,
        IProgress<TemplateApplyProgress>? progress, CancellationToken cancellationToken)
    {
        // A null playlist, a null scene list or an index out of range all leave scene null, and
        // the method returns before any request.
        var scene = playList?.SceneItems?.ElementAtOrDefault(sceneIndex);
        if (scene == null)
        {
            return new TemplateApplyResult { ErrorMessage = $"no page {sceneIndex}" };
        }

        try
        {
            var (data, _, error) = await GetAsync($"/template/{Uri.EscapeDataString(templateId)}", cancellationToken).ConfigureAwait(false);
            if (data == null)
            {
                return new TemplateApplyResult { ErrorMessage = error };
            }

            // Progress goes 30 after the detail arrives, 80 after the image is saved, and 100 once
            // the page is replaced.
            progress?.Report(new TemplateApplyProgress(30));
            // The image URL, name and design size come from the same data object that supplies the
            // polotno text returned below.
            var template = data.ToObject<TemplateItem>()!;
            var pageImage = await DownloadAsync(template.PageImageUrl, template.Id, "TemplatePage", cancellationToken).ConfigureAwait(false);
            if (pageImage == null)
            {
                return new TemplateApplyResult { ErrorMessage = "page image download failed" };
            }

            progress?.Report(new TemplateApplyProgress(80));
            // This is the last cancellation check. After it, the page is modified in place without
            // further checks.
            cancellationToken.ThrowIfCancellationRequested();
            var widget = WidgetDataOperationHelper.InitWidgetDataByFilePath(pageImage, MediaTypeEnum.PICTURE);
            widget.Uuid = Guid.NewGuid();
            widget.Name = template.Name;
            // The percentage layout covers the whole page, with the given canvas size recorded
            // beside it.
            widget.Layout = new Layout { x = "0%", y = "0%", width = "100%", height = "100%", screenWidth = canvasWidth, screenHeight = canvasHeight };
            // Creates the page if missing, then removes every container and widget so that the
            // picture is the only content.
            scene.Page ??= new PageData();
            scene.Page.WidgetContainers.Clear();
            scene.Page.Widgets.Clear();
            scene.Page.Widgets.Add(widget);
            // The scene keeps the template's design size, separate from the canvas size given to
            // the widget.
            scene.PolotnoDesignWidth = template.Width;
            scene.PolotnoDesignHeight = template.Height;
            progress?.Report(new TemplateApplyProgress(100));
            NLogHelper.LogInfo(LogModuleType.Template, $"模版已应用 id={templateId} page={sceneIndex} design={template.Width}x{template.Height}");
            return new TemplateApplyResult { IsSuccess = true, TemplatePolotnoJsonText = data.Value<string>("polotno") ?? "" };
        }
        catch (OperationCanceledException)
        {
            return new TemplateApplyResult { ErrorMessage = "cancelled" };
        }
    }

    /// <summary>
    /// Cancellation is not caught in this method and reaches the caller as
    /// OperationCanceledException.
    /// </summary>
    private static async Task<(JToken? Data, HttpStatusCode Status, string Error)> GetAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, CommonUrl.CloudBaseUrl + path);
            var token = CommonAppConfig.CloudUserInfo?.Token;
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A body that is not JSON throws a Newtonsoft JsonException, which is handled below;
            // this also happens for non-200 answers.
            var envelope = JObject.Parse(text);
            // Code is read as a nullable int, so a missing code counts as failure just like a
            // non-zero one.
            if (response.StatusCode != HttpStatusCode.OK || envelope.Value<int?>("code") != 0)
            {
                NLogHelper.LogInfo(LogModuleType.Template, $"模版接口 {path} status={(int)response.StatusCode} message={envelope.Value<string>("message")}");
                return (null, response.StatusCode, envelope.Value<string>("message") ?? "");
            }

            return (envelope["data"], response.StatusCode, "");
        }
        catch (Exception ex) when (ex is HttpRequestException or Newtonsoft.Json.JsonException)
        {
            NLogHelper.LogError(LogModuleType.Template, $"模版接口 {path} 失败", ex);
            // A status of 0 marks a failure with no HTTP answer.
            return (null, 0, ex.Message);
        }
    }
}
