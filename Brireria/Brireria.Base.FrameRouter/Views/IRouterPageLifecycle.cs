/*
 * The same five navigation callbacks for the page itself, with an optional parameter dictionary on
 * arrival.
 */
namespace Brireria.Base.FrameRouter.Views;

/// <summary>
/// 页面的路由生命周期
/// </summary>
public interface IRouterPageLifecycle
{
    void OnNavigatedTo(Dictionary<string, object> parameter = null);
    void OnPageShow();
    void OnPageHide();
    bool CanNavigatedAway();
    void OnNavigatedAway();
}
