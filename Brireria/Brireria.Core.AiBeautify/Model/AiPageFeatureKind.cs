namespace Brireria.Core.AiBeautify.Model;

/// <summary>
/// AI 页功能种类，按整数值写进 AiBeautifyPage 主键末段与 Kind 列。
/// </summary>
public enum AiPageFeatureKind
{
    /// <summary>一键美化（新建行不设 Kind 时即为此值）</summary>
    Beautify = 0,
}
