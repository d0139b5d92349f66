/*
 * A thin client for the AI cloud service. Each public method builds a path and an optional body,
 * sends them through SendAsync, and converts the envelope's data token into a model. SendAsync
 * builds the URL, adds authorization, checks the envelope, logs, and turns failures into
 * AiCommonError values. Only the caller's own cancellation escapes as an exception; every other
 * failure comes back as an error value.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Brireria.Base.Log;
using Brireria.Core.AiCommon.Error;
using Brireria.Core.AiCommon.Model;
using Config;
using Config.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brireria.Core.AiCommon.Api;

/// <summary>
/// AI 云服务接口（地址取 CommonUrl.CloudBaseUrl，HTTPS 或 HTTP）：登录、提交美化、查询/删除历史、取风格。
/// 除登录外都带上当前云账号的令牌。应答为 {code, message, data}，code 0 为成功。
/// </summary>
public sealed class AiCommonGateway
{
    /// <summary>
    /// One static HttpClient is shared by all instances and calls, so connections are reused
    /// instead of opened per request.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>云账号登录，成功时返回账号与令牌</summary>
    public async Task<(CloudUserInfo? User, AiCommonError? Error)> SignInAsync(string userName, CancellationToken cancellationToken = default)
    {
        // SendAsync attaches whatever token is currently stored, so this request also carries one
        // if a user is already signed in.
        var (data, error) = await SendAsync(HttpMethod.Post, "/cloud/login", new { userName }, cancellationToken).ConfigureAwait(false);
        return (data?.ToObject<CloudUserInfo>(), error);
    }

    /// <summary>提交一页美化，成功时 Record.Id 为云端历史 id</summary>
    public async Task<AiCommonHistoryResult> SubmitBeautifyAsync(string polotnoJson, string timeZoneId, string? styleId,
        string? compositionId, string? prompt, CancellationToken cancellationToken)
    {
        var body = new { polotno = polotnoJson, timeZone = timeZoneId, styleId, compositionId, prompt };
        var (data, error) = await SendAsync(HttpMethod.Post, "/ai/beautify/submit", body, cancellationToken).ConfigureAwait(false);
        var record = data?.ToObject<AiCommonHistoryRecord>();
        // Success depends only on a record being parsed. If no record is parsed and the server
        // reported no error, the result still carries UnknownCode.
        return new AiCommonHistoryResult { IsSuccess = record != null, Record = record, Error = record == null ? error ?? new AiCommonError(AiCommonError.UnknownCode) : null };
    }

    public async Task<(AiCommonHistoryRecord? Record, AiCommonError? Error)> GetHistoryStatusAsync(long historyId, CancellationToken cancellationToken)
    {
        var (data, error) = await SendAsync(HttpMethod.Get, $"/ai/history/{historyId}", null, cancellationToken).ConfigureAwait(false);
        return (data?.ToObject<AiCommonHistoryRecord>(), error);
    }

    /// <summary>删除云端历史（停止该任务），成功返回 null</summary>
    public async Task<AiCommonError?> DeleteHistoryAsync(long historyId, CancellationToken cancellationToken)
    {
        var (_, error) = await SendAsync(HttpMethod.Delete, $"/ai/history/{historyId}", null, cancellationToken).ConfigureAwait(false);
        return error;
    }

    /// <summary>美化可选的风格与构图</summary>
    public async Task<(List<AiCommonStyleOption> Styles, List<AiCommonStyleOption> Compositions, AiCommonError? Error)> GetStylesAsync(CancellationToken cancellationToken)
    {
        var (data, error) = await SendAsync(HttpMethod.Get, "/ai/beautify/styles", null, cancellationToken).ConfigureAwait(false);
        // Missing lists become empty lists, so callers get non-null collections even when the call
        // failed.
        return (data?["styles"]?.ToObject<List<AiCommonStyleOption>>() ?? new(),
            data?["compositions"]?.ToObject<List<AiCommonStyleOption>>() ?? new(),
            error);
    }

    private static async Task<(JToken? Data, AiCommonError? Error)> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // CloudBaseUrl is read on every call, so a changed base address takes effect on the next
        // request.
        var url = CommonUrl.CloudBaseUrl + path;
        try
        {
            using var request = new HttpRequestMessage(method, url);
            var token = CommonAppConfig.CloudUserInfo?.Token;
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A 401 is answered before the body is read, because the body may not be JSON on an
            // auth failure.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return (null, new AiCommonError((int)HttpStatusCode.Unauthorized));
            }
            var envelope = JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // Without a code field the HTTP status is used, so a plain 200 with no code is still
            // an error (200 ≠ 0).
            var code = envelope.Value<int?>("code") ?? (int)response.StatusCode;
            if (code != 0)
            {
                NLogHelper.LogInfo(LogModuleType.AI, $"【AiCommon】{method} {path} code={code} message={envelope.Value<string>("message")}");
                return (null, new AiCommonError(code, envelope.Value<string>("message")));
            }
            // data may be absent, which gives a null token and therefore null models in the
            // callers.
            return (envelope["data"], null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's cancellation is rethrown. An HttpClient timeout is also an
            // OperationCanceledException, but it falls to the next catch and becomes an error
            // value.
            throw;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.AI, $"【AiCommon】{method} {url} failed", ex);
            // Network errors and bodies that are not JSON end here as UnknownCode with the
            // exception message.
            return (null, new AiCommonError(AiCommonError.UnknownCode, ex.Message));
        }
    }
}
