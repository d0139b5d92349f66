/*
 * Keeps pages in a linked list from most to least recently used, with a dictionary from page type
 * to list node for direct lookup. TryGet and Put both move an entry to the front, and Put evicts
 * from the back when the cache is full. No locking is done.
 */
namespace Brireria.Base.FrameRouter.Cache;

/// <summary>
/// 最近最少使用缓存：超出容量时淘汰最久未使用的页面
/// </summary>
public class LRUCacheStrategy : IPageCacheStrategy
{
    private readonly int _capacity;
    /// <summary>
    /// The front node is the most recently used entry.
    /// </summary>
    private readonly LinkedList<(Type pageType, object instance, DateTime cachedTime)> _order = new();
    private readonly Dictionary<Type, LinkedListNode<(Type pageType, object instance, DateTime cachedTime)>> _map = new();

    public LRUCacheStrategy(int capacity)
    {
        _capacity = capacity;
    }

    public bool TryGet(Type pageType, out object instance)
    {
        if (_map.TryGetValue(pageType, out var node))
        {
            _order.Remove(node);
            // A hit moves the node but keeps its cachedTime, so that time marks the last Put, not
            // the last read.
            _order.AddFirst(node);
            instance = node.Value.instance;
            return true;
        }
        instance = null;
        return false;
    }

    public void Put(Type pageType, object instance)
    {
        // Replacing an existing type never evicts: the old node is dropped and a new one with a
        // fresh time is added.
        if (_map.TryGetValue(pageType, out var old))
        {
            _order.Remove(old);
        }
        else if (_map.Count >= _capacity && _order.Last != null)
        {
            _map.Remove(_order.Last.Value.pageType);
            _order.RemoveLast();
        }
        _map[pageType] = _order.AddFirst((pageType, instance, DateTime.Now));
    }

    public void Clear()
    {
        _order.Clear();
        _map.Clear();
    }

    public List<(Type pageType, object instance, DateTime cachedTime)> GetAllCached()
    {
        // A copy in recency order, newest first.
        return _order.ToList();
    }
}
