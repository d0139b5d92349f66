/*
 * Streams a GET response body to disk through a temporary ".part" file and reports the outcome
 * through callbacks instead of throwing for network, file, cancellation and cast errors. One
 * shared HttpClient with no timeout serves every call, so only ct can cut a download short.
 * callback receives the result on success, on a non-success status and after a caught exception;
 * errorCallback runs first only in the last case.
 */
using System.IO;
using System.Net.Http;
using Brireria.Base.Log;

namespace Brireria.Base.Network.Http;

/// <summary>
/// HTTPS 下载：把 url 存到 savePath，边下边报进度；应答（Data 为存下的路径）交给回调
/// </summary>
public class HttpsProtocol
{
    public static HttpsProtocol Instance { get; } = new HttpsProtocol();

    private readonly HttpClient _httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

    public async Task DownloadAsync<T>(Action<HttpResponseData<T>> callback, string url, Dictionary<string, string>? headers,
        string savePath, string? token, Action<long, long>? progress, Action<Exception>? errorCallback, CancellationToken ct)
    {
        var result = new HttpResponseData<T>();
        var tempPath = savePath + ".part";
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

            // ResponseHeadersRead returns once the headers arrive, so the body is read as a stream
            // rather than buffered whole in memory.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            result.StatusCode = (int)response.StatusCode;
            // A non-2xx status sets only StatusCode and ErrorMessage; no file is written and
            // errorCallback is not called.
            if (!response.IsSuccessStatusCode)
            {
                result.ErrorMessage = response.ReasonPhrase ?? string.Empty;
            }
            else
            {
                var total = response.Content.Headers.ContentLength ?? -1;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(savePath))!);
                await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await using (var target = File.Create(tempPath))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        done += read;
                        // Without a usable Content-Length, total is reported as equal to done,
                        // e.g. (163840, 163840) after two full buffers.
                        progress?.Invoke(done, total > 0 ? total : done);
                    }
                }

                // The finished .part file overwrites savePath only after the whole body arrived,
                // so a failed download leaves any earlier file at savePath as it was.
                File.Move(tempPath, savePath, true);
                // T must accept a string; any other T throws InvalidCastException here and takes
                // the failure path below.
                result.Data = (T)(object)savePath;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or InvalidCastException)
        {
            NLogHelper.LogError($"HTTPS download {url} failed", ex);
            // Status 0 marks a failure without a usable response, so IsSuccess is false.
            result.StatusCode = 0;
            result.ErrorMessage = ex.Message;
            try
            {
                // Removes a partial download; a missing file does not make File.Delete throw, and
                // an IOException here is ignored.
                File.Delete(tempPath);
            }
            catch (IOException)
            {
            }
            errorCallback?.Invoke(ex);
        }

        callback?.Invoke(result);
    }
}
