/*
 * Contract for caching page instances by type, including a snapshot of all entries with the time
 * each was stored.
 */
namespace Brireria.Base.FrameRouter.Cache;

/// <summary>
/// 页面实例缓存，按页面类型存取
/// </summary>
public interface IPageCacheStrategy
{
    bool TryGet(Type pageType, out object instance);
    void Put(Type pageType, object instance);
    void Clear();
    List<(Type pageType, object instance, DateTime cachedTime)> GetAllCached();
}
