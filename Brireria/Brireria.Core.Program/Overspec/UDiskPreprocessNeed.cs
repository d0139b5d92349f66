namespace Brireria.Core.Program.Overspec;

/// <summary>
/// U 盘发布前需要串行预处理的阶段。
/// </summary>
public sealed class UDiskPreprocessNeed
{
    /// <summary>是否需要旋转。</summary>
    public bool NeedsRotate { get; init; }

    /// <summary>是否需要转码。</summary>
    public bool NeedsTranscode { get; init; }

    /// <summary>是否需要串行预处理（旋转或转码至少一项）。</summary>
    public bool NeedsPreprocess => NeedsRotate || NeedsTranscode;

    /// <summary>无需预处理的哨兵。</summary>
    public static UDiskPreprocessNeed None { get; } = new();

    /// <summary>
    /// 保守取值：始终需要转码。
    /// </summary>
    public static UDiskPreprocessNeed ConservativeNeedsPreprocess { get; } = new()
    {
        NeedsTranscode = true
    };
}
