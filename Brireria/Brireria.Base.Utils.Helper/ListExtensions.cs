using System;
using System.Collections.Generic;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 集合扩展
/// </summary>
public static class ListExtensions
{
    /// <summary>
    /// 是否含有 value（不分大小写）
    /// </summary>
    public static bool ContainsIgnoreCase(this IEnumerable<string> list, string value) =>
        list.Contains(value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 把 items 逐个加入集合；集合或 items 为 null 时不做任何事
    /// </summary>
    public static void TryAddAll<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        if (collection == null || items == null)
        {
            return;
        }
        foreach (T item in items)
        {
            collection.Add(item);
        }
    }
}
