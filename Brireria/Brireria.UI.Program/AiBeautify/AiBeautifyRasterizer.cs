/*
 * Adds no behaviour of its own. Both constructors forward to the base rasterizer. The second one
 * also lets the caller supply the page lookup, the page-image upsert and the image-path resolution
 * functions alongside the optional PNG capture callback.
 */
using Brireria.Bll.Impl.AiBeautify;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// UI 程序侧美化光栅化器。契约与实现留在 Bll/Core。
/// </summary>
public sealed class AiBeautifyRasterizer : Bll.Impl.AiBeautify.AiBeautifyRasterizer
{
    public AiBeautifyRasterizer(Func<string, string, CancellationToken, string>? capturePngPath = null)
        : base(capturePngPath) { }

    /// <summary>测试/自定义注入。</summary>
    public AiBeautifyRasterizer(
        Func<string, string, Bll.Interface.AiBeautify.AiBeautifyPageDto?> getPage,
        Func<string, string, string, bool> upsertPageImage,
        Func<string, string> resolvePageImagePath,
        Func<string, string, CancellationToken, string>? capturePngPath = null)
        : base(getPage, upsertPageImage, resolvePageImagePath, capturePngPath) { }
}
