using System.Collections.ObjectModel;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 就地排序 ObservableCollection（逐项 Move，绑定的列表跟着变）
/// </summary>
public static class ObservableCollectionSortExtensions
{
    /// <summary>
    /// 按 keySelector 升序，键相同的保持原有先后
    /// </summary>
    public static void Sort<T, TKey>(this ObservableCollection<T> collection, Func<T, TKey> keySelector)
    {
        var sorted = collection.OrderBy(keySelector).ToList();
        for (var i = 0; i < sorted.Count; i++)
        {
            var oldIndex = collection.IndexOf(sorted[i]);
            if (oldIndex != i)
            {
                collection.Move(oldIndex, i);
            }
        }
    }
}
