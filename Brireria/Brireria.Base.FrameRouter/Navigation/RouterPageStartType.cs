/*
 * Choice between creating a new page on each navigation and reusing one page instance.
 */
namespace Brireria.Base.FrameRouter.Navigation;

public enum RouterPageStartType
{
    /// <summary>每次导航新建页面</summary>
    NewInstance,
    /// <summary>复用同一页面</summary>
    SingleTop
}
