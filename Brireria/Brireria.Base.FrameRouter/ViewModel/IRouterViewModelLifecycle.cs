/*
 * Navigation callbacks for a view model, with the same five members as the page interface.
 * CanNavigatedAway answers whether leaving is allowed.
 */
namespace Brireria.Base.FrameRouter.ViewModel;

/// <summary>
/// 视图模型的路由生命周期
/// </summary>
public interface IRouterViewModelLifecycle
{
    void OnNavigatedTo(Dictionary<string, object> parameter = null);
    void OnPageShow();
    void OnPageHide();
    bool CanNavigatedAway();
    void OnNavigatedAway();
}
