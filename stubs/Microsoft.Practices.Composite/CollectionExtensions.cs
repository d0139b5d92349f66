// Stand-in for Prism 2's Microsoft.Practices.Composite.CollectionExtensions (NuGet doesn't serve
// Prism 2 here): AddRange, which the monitor home page calls on an ObservableCollection.
namespace Microsoft.Practices.Composite;

public static class CollectionExtensions
{
    public static ICollection<T> AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(collection);
        ArgumentNullException.ThrowIfNull(items);
        foreach (var each in items)
            collection.Add(each);
        return collection;
    }
}
