/*
 * Declares a row-changed event carrying playlist and page identifiers, a method to report such a
 * change, and a method that marks a page viewed.
 */
namespace Brireria.Core.AiBeautify.Interface;

/// <summary>
/// AI 美化页状态广播：行状态变化通知订阅者，页被查看后置已读。
/// </summary>
public interface IAiStatusFeed
{
    /// <summary>某页的美化行有变化（参数为空时表示当前无确定页）</summary>
    event Action<string?, string?>? BeautifyRowChanged;

    void OnBeautifyRowChanged(string? playListUuid, string? pageUuid);

    /// <summary>页被查看：未读终态翻成已读</summary>
    void MarkAiPageViewed(string playListUuid, string pageUuid);
}
