/*
 * Wraps GET requests on an injected HttpClient and hands each handled outcome to a callback as an
 * HttpResponseData instead of throwing. On success the body is deserialized with Newtonsoft.Json;
 * on a non-success status the raw body becomes ErrorMessage. HttpRequestException, JSON errors and
 * TaskCanceledException are logged and passed to errorCallback, then still reported to callback.
 */
using System.Net.Http;
using Brireria.Base.Log;
using Newtonsoft.Json;

namespace Brireria.Base.Network.Http;

/// <summary>
/// HTTP 应答：状态码与按 JSON 解析出的内容（失败时 Data 为默认值）
/// </summary>
public class HttpResponseData<T>
{
    public int StatusCode { get; set; }

    public T? Data { get; set; }

    public string ErrorMessage { get; set; } = "";

    /// <summary>
    /// True for 200–299; a new instance has StatusCode 0 and is not successful.
    /// </summary>
    public bool IsSuccess => StatusCode >= 200 && StatusCode < 300;
}

/// <summary>
/// 异步 HTTP 请求，应答解析为 T 后交给回调（在线程池上）
/// </summary>
public class NetHttpClient
{
    private readonly HttpClient _httpClient;

    public NetHttpClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// GET url（带 headers；token 不为空时加 Bearer 认证），应答交给 callback；出错时先交给 errorCallback，
    /// 再以 Data 为空的应答交给 callback
    /// </summary>
    public async Task GetAsync<T>(string url, Dictionary<string, string> headers, string? token, Action<Exception>? errorCallback,
        Action<HttpResponseData<T>> callback)
    {
        var result = new HttpResponseData<T>();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            // Uses the client's own timeout; no cancellation token is passed.
            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            result.StatusCode = (int)response.StatusCode;
            // The body is read whole as text before the status is checked, so error bodies are
            // kept.
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // If parsing fails, StatusCode keeps its 2xx value while Data stays default, so
                // IsSuccess alone does not prove Data was filled.
                result.Data = JsonConvert.DeserializeObject<T>(text);
            }
            else
            {
                result.ErrorMessage = text;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            NLogHelper.LogError($"HTTP GET {url} failed", ex);
            result.ErrorMessage = ex.Message;
            errorCallback?.Invoke(ex);
        }

        callback?.Invoke(result);
    }
}
