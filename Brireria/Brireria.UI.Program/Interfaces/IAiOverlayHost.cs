/*
 * Contract for the AI overlay on the edit area. One AiOverlayOwner holds it at a time, and its
 * calls claim, release, hide, mount and mark busy.
 */
using Brireria.UI.Program.AiCommon;

namespace Brireria.UI.Program.Interfaces;

/// <summary>
/// 编辑区上的 AI 覆盖层：同一时间只归一个 AI 流程（美化、AI 改尺寸）
/// </summary>
public interface IAiOverlayHost
{
    AiOverlayOwner OverlayOwner { get; }

    bool TryBeginOverlay(AiOverlayOwner owner);

    bool PreemptOverlay(AiOverlayOwner owner);

    void EndOverlay(AiOverlayOwner owner);

    void HideOverlayVisual();

    void RequestOverlayMount();

    void SetOverlayBusy(bool busy);
}
