/*
 * Requests a generated image from the cloud agent. The prompt and size are posted as JSON, with
 * the logged-in user's bearer token when there is one. The reply envelope's code then decides
 * between the returned URL and its message. Cancellation, HTTP and JSON errors are caught and
 * turned into a result carrying an error message, so callers check IsSuccess instead of catching.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Brireria.Base.Log;
using Config;
using Newtonsoft.Json.Linq;

namespace Brireria.UI.Cloud.AIAgent;

/// <summary>
/// AI 智能体生图结果：成功时为图片地址
/// </summary>
public class AiAgentImageResult
{
    /// <summary>
    /// Success depends only on a non-empty URL, so a reply with code 0 but no data.url still counts
    /// as failure.
    /// </summary>
    public bool IsSuccess => !string.IsNullOrEmpty(Url);

    public string Url { get; set; } = string.Empty;

    public string ErrorMessage { get; set; } = string.Empty;
}

/// <summary>
/// AI 智能体：按提示词在云端生成一张图片（/ai/agent/image，需云端登录的 token）
/// </summary>
public class AiAgentService
{
    /// <summary>
    /// A single static client shared by every instance and request.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();

    public async Task<AiAgentImageResult> GenerateImageAsync(string prompt, int width, int height, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, CommonUrl.CloudBaseUrl + "/ai/agent/image");
            var token = CommonAppConfig.CloudUserInfo?.Token;
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            var body = new JObject { ["prompt"] = prompt, ["width"] = width, ["height"] = height };
            request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var envelope = JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // A missing code reads as null, which is not 0, so it is treated as failure; the HTTP
            // status is only logged.
            if (envelope.Value<int?>("code") != 0)
            {
                NLogHelper.LogInfo(LogModuleType.AI, $"AI智能体生图失败 status={(int)response.StatusCode} message={envelope.Value<string>("message")}");
                return new AiAgentImageResult { ErrorMessage = envelope.Value<string>("message") ?? "" };
            }
            return new AiAgentImageResult { Url = envelope["data"]?.Value<string>("url") ?? "" };
        }
        catch (OperationCanceledException ex)
        {
            // 关窗取消或超时：静默结束
            NLogHelper.LogInfo(LogModuleType.AI, $"AI智能体生图已取消 {ex.Message}");
            // The URL stays empty, so this is a failed result.
            return new AiAgentImageResult { ErrorMessage = ex.Message };
        }
        catch (Exception ex) when (ex is HttpRequestException or Newtonsoft.Json.JsonException)
        {
            NLogHelper.LogError(LogModuleType.AI, "AI智能体生图请求失败", ex);
            return new AiAgentImageResult { ErrorMessage = ex.Message };
        }
    }
}
