/*
 * Hidden is zero and is the only mode where IsVisible is false.
 */
namespace Brireria.UI.Program.AiCommon;

/// <summary>AI 覆盖层的展示档位</summary>
public enum AiOverlayMode
{
    Hidden,
    Running,
    Downloading,
    FailedBeautify,
    FailedDownload,
}
