/*
 * Looks up entries in the running WPF application's resources by key. A caller-supplied default
 * comes back when the key is empty, absent, fails to resolve or has the wrong type. The string
 * variant adds a second fallback to a shared "Default_Tips" entry.
 */
using System.Windows;
using Brireria.Base.Log;
namespace Brireria.Base.Utils.Helper;

public static class ResourceDictionaryManager
{
  
    /// <summary>
    /// 获取语言
    /// </summary>
    /// <param name="key">key</param>
    /// <param name="defaultValue">defaultValue</param>
    /// <returns>语言</returns>
    public  static string  GetResource(this string key, string? defaultValue = null)
    {
        var value = GetResourceObj<string>(key, defaultValue);
        // This is null only when the key gave no string and the caller passed no default. For
        // example, a missing "Btn_Ok" yields the "Default_Tips" string if that resource exists as
        // a string, otherwise "Not Found Btn_Ok".
        if (value == null)
        {
            value = GetResourceObj<string>("Default_Tips", $"Not Found {key}") 
                    ?? $"Not Found {key}";
        }

        return value;
    }
    
    /// <summary>
    ///  获取资源对象
    /// </summary>
    /// <param name="key">key</param>
    /// <param name="defaultValue">defaultValue</param>
    /// <typeparam name="T">T</typeparam>
    /// <returns>资源对象</returns>
    public static T? GetResourceObj<T>(this string key, T? defaultValue = default)
    {
        // 检查输入参数和资源项是否有效
        if (!string.IsNullOrEmpty(key) && Application.Current.Resources.Contains(key))
        {
            try
            {
                // 使用 FindResource 方法获取资源项
                var resourceItem = Application.Current.FindResource(key);

                // 检查资源项是否为预期的类型
                if (resourceItem is T value)
                {
                    return value;
                }
                else
                {
                    return defaultValue;
                }
            }
            catch (Exception)
            {
                // 处理可能的异常，例如 FindResource 失败
                return defaultValue;
            }
        }
        else
        {
            // 资源项不存在时返回默认值
            return defaultValue;
        }
    }
}
