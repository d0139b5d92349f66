/*
 * Gives each T one shared instance, created on the first Instance read; Lazy's default mode
 * creates it only once across threads.
 */
namespace Brireria.Base.Utils.Models;

/// <summary>
/// 普通单例：首次取 Instance 时创建，线程安全
/// </summary>
public class NormalSingleton<T> where T : class, new()
{
    private static readonly Lazy<T> LazyInstance = new(() => new T());

    public static T Instance => LazyInstance.Value;
}
