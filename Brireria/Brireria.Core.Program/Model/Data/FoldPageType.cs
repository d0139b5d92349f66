namespace Brireria.Core.Program.Model.Data;

/// <summary>
/// 页面类型（PageData.Type）的写法统一
/// </summary>
public static class FoldPageType
{
    /// <summary>
    /// 空为 NORMAL，其余去空格转大写（fold → FOLD）
    /// </summary>
    public static string Normalize(string type)
    {
        return string.IsNullOrWhiteSpace(type) ? "NORMAL" : type.Trim().ToUpperInvariant();
    }
}
