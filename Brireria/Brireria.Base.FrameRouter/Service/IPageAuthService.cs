namespace Brireria.Base.FrameRouter.Service;

/// <summary>
/// 页面认证服务，由路由在进入 RequiresAuth 页面前调用
/// </summary>
public interface IPageAuthService
{
    Task<bool> OnAuthAction(IPageAuthAction authAction);
}

/// <summary>
/// 某个页面的具体认证动作
/// </summary>
public interface IPageAuthAction
{
}

/// <summary>
/// 单次导航的认证，传入时取代页面上的 RequiresAuth
/// </summary>
public interface INavigateAuthService
{
    Task<bool> Auth();
}
