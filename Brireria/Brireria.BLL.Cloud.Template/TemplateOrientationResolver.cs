/*
 * Chooses the orientation string used in template queries from a canvas size.
 */
namespace Brireria.BLL.Cloud.Template;

/// <summary>
/// 画布宽高对应的模版方向：宽高相等为 square，高大于宽为 portrait，其余（含尺寸未知）为 landscape
/// </summary>
public static class TemplateOrientationResolver
{
    public static string Resolve(int width, int height)
    {
        if (width > 0 && width == height)
        {
            return "square";
        }

        // Example: 1080x1920 gives portrait, and 0x500 gives landscape because the width must be
        // positive.
        return height > width && width > 0 ? "portrait" : "landscape";
    }
}
