using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.Interfaces;

/// <summary>
/// 编辑器的画布：当前节目、当前页与画布尺寸；模版等底部标签通过它改当前页并通知编辑器
/// </summary>
public interface IPlayListCanvasHost
{
    /// <summary>
    /// 编辑的节目或页面换了（切节目、切页、改分辨率）
    /// </summary>
    event EventHandler? PlayListContextChanged;

    PlayListData? PlayList { get; }

    int CurrentSceneIndex { get; }

    int CanvasWidth { get; }

    int CanvasHeight { get; }

    /// <summary>
    /// 当前页已有控件
    /// </summary>
    bool CurrentPageHasContent { get; }

    /// <summary>
    /// sceneIndex 是当前页时重新加载画布
    /// </summary>
    Task RefreshCanvasIfCurrentAsync(int sceneIndex);

    bool SavePlayList();

    /// <summary>
    /// 模版已应用到 sceneIndex 页（模版设计尺寸与页面 Polotno JSON）
    /// </summary>
    void NotifyTemplateApplied(int sceneIndex, int designWidth, int designHeight, string templatePolotnoJson);
}
