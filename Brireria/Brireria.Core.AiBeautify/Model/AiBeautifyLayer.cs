/*
 * Immutable description of one layer: a box given by Left, Top, Width and Height, plus nullable
 * image-source and text-style fields.
 */
namespace Brireria.Core.AiBeautify.Model;

public sealed class AiBeautifyLayer
{
    public string Id { get; init; } = "";
    public string Type { get; init; } = "";
    public double Left { get; init; }
    public double Top { get; init; }
    public double Width { get; init; }
    public double Height { get; init; }

    public string? Src { get; init; }

    public string? Text { get; init; }
    public string? Font { get; init; }
    public double? FontSize { get; init; }
    public string? Color { get; init; }
}
