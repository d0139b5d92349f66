using System.Net.Http;
using System.Net.Security;
using System.Text;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace brireria.Core.Device.Protocol;

/// <summary>
/// 设备 HTTPS 网关：把请求以 JSON 发到设备的 HTTPS 端口（16674，旧设备 16673），
/// 把设备回包 {code, message, data} 转为 ResultData。
/// </summary>
public class GatewayProtocol
{
    /// <summary>
    /// 设备无响应（连不上或超时）
    /// </summary>
    public const int NoResponseCode = -1004;

    /// <summary>
    /// 本地处理失败（回包无法解析等）
    /// </summary>
    public const int LocalErrorCode = -1;

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// 设备报文的字段名为小驼峰
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    public static GatewayProtocol Instance { get; } = new GatewayProtocol();

    private readonly HttpClient _httpClient;

    private GatewayProtocol()
    {
        var handler = new HttpClientHandler
        {
            // 设备使用自签名证书：只对设备 HTTPS 端口跳过校验
            ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || DeviceModelExtension.ShouldTrustDeviceHttpsCertificate(request.RequestUri)
        };
        _httpClient = new HttpClient(handler) { Timeout = RequestTimeout };
    }

    /// <summary>
    /// 发送请求，结果经 onResult 回调（在后台线程）
    /// </summary>
    public void PostAsync<T>(Action<ResultData<T>> onResult, DeviceModel deviceModel, string path, object body = null, Dictionary<string, string> query = null)
    {
        _ = PostAndCallbackAsync(onResult, deviceModel, path, body, query);
    }

    private async Task PostAndCallbackAsync<T>(Action<ResultData<T>> onResult, DeviceModel deviceModel, string path, object body, Dictionary<string, string> query)
    {
        var result = await SendAsync<T>(deviceModel, path, body, query).ConfigureAwait(false);
        try
        {
            onResult?.Invoke(result);
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.Device, $"{deviceModel?.Sn} {path} 回调异常", e);
        }
    }

    /// <summary>
    /// 发送请求并等待结果
    /// </summary>
    public async Task<ResultData<T>> SendAsync<T>(DeviceModel deviceModel, string path, object body = null, Dictionary<string, string> query = null)
    {
        if (deviceModel == null || string.IsNullOrEmpty(deviceModel.IpAddress))
        {
            return ResultData<T>.Error(LocalErrorCode, "device address is empty");
        }

        string url = BuildUrl(deviceModel, path, query);
        string text = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body == null ? "{}" : JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrEmpty(deviceModel.Token))
            {
                request.Headers.TryAddWithoutValidation("token", deviceModel.Token);
            }

            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                NLogHelper.LogWarn(LogModuleType.Device, $"{deviceModel.Sn} {path} HTTP {(int)response.StatusCode}");
                return ResultData<T>.Error((int)response.StatusCode, response.ReasonPhrase, text);
            }

            var json = JObject.Parse(text);
            int code = json.Value<int?>("code") ?? LocalErrorCode;
            string message = json.Value<string>("message");
            JToken data = json["data"];
            string originalData = data?.ToString(Formatting.None);
            if (code != 0)
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"{deviceModel.Sn} {path} code={code} message={message}");
                return ResultData<T>.Error(code, message, text, originalData);
            }

            var result = ResultData<T>.Success(data == null || data.Type == JTokenType.Null ? default : data.ToObject<T>());
            result.Message = message;
            result.OriginalMessage = text;
            result.OriginalData = originalData;
            return result;
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            NLogHelper.LogWarn(LogModuleType.Device, $"{deviceModel.Sn} {url} 设备无响应: {e.Message}");
            return ResultData<T>.Error(NoResponseCode, e.Message);
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.Device, $"{deviceModel.Sn} {url} 回包处理失败: {text}", e);
            return ResultData<T>.Error(LocalErrorCode, e.Message, text);
        }
    }

    private static string BuildUrl(DeviceModel deviceModel, string path, Dictionary<string, string> query)
    {
        string url = $"https://{deviceModel.IpAddress}:{deviceModel.GetTerminalHttpsPort()}{path}";
        if (query == null || query.Count == 0)
        {
            return url;
        }

        return url + "?" + string.Join("&", query.Select(x => $"{Uri.EscapeDataString(x.Key)}={Uri.EscapeDataString(x.Value ?? string.Empty)}"));
    }
}
