/*
 * Routes a WPF Frame to page instances by route key, resolving pages and their injected view
 * models from a Microsoft DI container and reusing SingleTop pages through a page cache.
 * NavigateTo checks access, builds or reuses the page, sets its DataContext and hands it to
 * Frame.Navigate with the parameter dictionary as ExtraData. The Frame's Navigating and Navigated
 * events then drive page and view-model lifecycle hooks. Back navigation is only let through when
 * GoBack has put a marker in Frame.Tag. SetHomeRoute clears the frame and flags the next completed
 * navigation to empty the journal.
 */
using Microsoft.Extensions.DependencyInjection;
using Brireria.Base.FrameRouter.Attributes;
using Brireria.Base.FrameRouter.Cache;
using Brireria.Base.FrameRouter.ViewModel;
using Brireria.Base.FrameRouter.Views;
using Brireria.Base.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows;
using Brireria.Base.FrameRouter.Service;

namespace Brireria.Base.FrameRouter.Navigation;

public class NavigationRouter : IDisposable
{
    /// <summary>
    /// May be null; CheckPageAuthFromUser then returns false, so a page marked with
    /// RequiresAuthAttribute is refused unless the caller passes its own INavigateAuthService.
    /// </summary>
    private readonly IPageAuthService _authService;
    private readonly Frame _frame;
    /// <summary>
    /// Route keys are arbitrary objects matched by the dictionary's default equality, so a string
    /// key and an enum key with the same text are different routes.
    /// </summary>
    private readonly Dictionary<object, RouterPageModel> _routes;
    private readonly IPageCacheStrategy _pageCacheStrategy = new LRUCacheStrategy(5);
    /// <summary>
    /// Collects every registration made by RegisterRoute; each provider is rebuilt from the whole
    /// collection, not just the new entries.
    /// </summary>
    private readonly ServiceCollection _services = new ServiceCollection();
    /// <summary>
    /// GoBack writes this marker to Frame.Tag just before calling Frame.GoBack, and
    /// OnFrameNavigating cancels any Back navigation that does not find it there.
    /// </summary>
    private readonly string _tagCodeGoBack = "codeGoBack";
    private IServiceProvider _serviceProvider;
    /// <summary>
    /// Every provider ever built is kept here so Dispose can dispose the ones replaced by rebuilds
    /// as well as the current one.
    /// </summary>
    private readonly List<IDisposable> _ownedServiceProviders = new List<IDisposable>();
    /// <summary>
    /// Caps the loops in GoHome and ClearBackStack at 10 iterations each.
    /// </summary>
    private readonly int _goBackMaxCount = 10;
    /// <summary>
    /// Incremented atomically per GoBack call; the id and _lastGoBackOperationId are only written
    /// into log lines to correlate GoBack with the events it triggers.
    /// </summary>
    private int _goBackOperationSeed;
    private int _lastGoBackOperationId;
    /// <summary>
    /// Set by NavigateToHomeRouteAsync and consumed by the next Navigated event, which then strips
    /// the journal so the home page becomes the root.
    /// </summary>
    private bool _clearJournalAfterNextNavigate;

    /// <summary>
    /// OwnsJournal gives this Frame its own journal, so CanGoBack and RemoveBackEntry act only on
    /// it; weak handlers let the Frame raise events without holding the router alive.
    /// </summary>
    public NavigationRouter(Frame frame, IPageAuthService authService = null)
    {
        _frame = frame;
        _frame.JournalOwnership = JournalOwnership.OwnsJournal;
        frame.NavigationUIVisibility = NavigationUIVisibility.Hidden;
        // The first provider is built from an empty collection; RegisterRoute replaces it.
        _serviceProvider = BuildAndTrackServiceProvider();
        _authService = authService;
        _routes = new Dictionary<object, RouterPageModel>();
        WeakEventManager<Frame, NavigatingCancelEventArgs>.AddHandler(_frame, nameof(Frame.Navigating), OnFrameNavigating);
        WeakEventManager<Frame, NavigationEventArgs>.AddHandler(_frame, nameof(Frame.Navigated), OnFrameNavigated);
        Attached();
    }

    /// <summary>
    /// ExtraData is the parameter dictionary passed to Frame.Navigate in OnPageNavigated, or null
    /// when none was given. The page gets OnNavigatedTo then OnPageShow, and only then does its
    /// view model get the same pair.
    /// </summary>
    private void OnFrameNavigated(object sender, NavigationEventArgs e)
    {
        var param = e.ExtraData as Dictionary<string, object>;
        NLogHelper.LogDebug($"[NavigationRouter] OnFrameNavigated enter hasParam={param != null} {BuildFrameState()}");
        // Clearing here, after the home page has become Content, leaves it with no back entries,
        // so CanGoBack is false afterwards.
        if (_clearJournalAfterNextNavigate)
        {
            _clearJournalAfterNextNavigate = false;
            ClearBackStack();
            NLogHelper.LogDebug("[NavigationRouter] OnFrameNavigated cleared pending home-route journal " + BuildFrameState());
        }

        if (e.Content is IRouterPageLifecycle pageLifecycle)
        {
            pageLifecycle.OnNavigatedTo(param);
            pageLifecycle.OnPageShow();
        }

        // 处理视图模型生命周期
        if (_frame.Content is FrameworkElement element && element.DataContext is IRouterViewModelLifecycle viewModelLifecycle)
        {
            viewModelLifecycle.OnNavigatedTo(param);
            viewModelLifecycle.OnPageShow();
        }

        NLogHelper.LogDebug("[NavigationRouter] OnFrameNavigated exit " + BuildFrameState());
    }

    /// <summary>
    /// Runs before each navigation. It may cancel it, and otherwise tells the outgoing page and
    /// view model they are being hidden. The cancel checks come first so a refused navigation never
    /// triggers OnPageHide.
    /// </summary>
    private void OnFrameNavigating(object sender, NavigatingCancelEventArgs e)
    {
        var tag = _frame.Tag?.ToString() ?? "null";
        NLogHelper.LogDebug($"[NavigationRouter] OnFrameNavigating enter mode={e.NavigationMode} tag={tag} cancel={e.Cancel} lastGoBackOpId={_lastGoBackOperationId} {BuildFrameState()}");
        // 检查当前处于非goback状态下，页面返回
        if (e.NavigationMode == NavigationMode.Back && !object.Equals(_frame.Tag, _tagCodeGoBack))
        {
            e.Cancel = true;
            NLogHelper.LogDebug($"[NavigationRouter] OnFrameNavigating canceled reason=BackButTagMismatch tag={tag} lastGoBackOpId={_lastGoBackOperationId} {BuildFrameState()}");
            return;
        }
            
        if (ShouldCancelUnsupportedUriNavigation(e))
        {
            e.Cancel = true;
            NLogHelper.LogDebug($"[NavigationRouter] OnFrameNavigating canceled reason=UnsupportedUriNew uri={e.Uri} {BuildFrameState()}");
            return;
        }

        // Resetting the Tag makes the marker good for one navigation only.
        _frame.Tag = "";
        NLogHelper.LogDebug("[NavigationRouter] OnFrameNavigating tag reset to empty " + BuildFrameState());

        if (_frame.Content is IRouterPageLifecycle pageLifecycle)
        {
            pageLifecycle.OnPageHide();
        }
        
        // 处理视图模型生命周期
        if (_frame.Content is FrameworkElement element && element.DataContext is IRouterViewModelLifecycle viewModelLifecycle)
        {
            viewModelLifecycle.OnPageHide();
        }
        NLogHelper.LogDebug($"[NavigationRouter] OnFrameNavigating exit cancel={e.Cancel} {BuildFrameState()}");
    }

    /// <summary>
    /// Navigations to an object through Frame.Navigate(page, parameter) carry no Uri, so they pass
    /// even when the parameter is null. A New navigation that has a Uri but no ExtraData is
    /// refused.
    /// </summary>
    private static bool ShouldCancelUnsupportedUriNavigation(NavigatingCancelEventArgs e)
    {
        // 当前 Frame 只能按路由名称导航到托管页面控件。
        // 如果后续有代码直接把 XAML 文件地址交给 Frame.Source 或
        // NavigationService.Navigate(Uri)，这里会提前取消它。
        return e.NavigationMode == NavigationMode.New &&
               e.Uri != null &&
               e.ExtraData == null;
    }
    

    /// <summary>
    /// An identical re-registration returns early and leaves the container untouched. A changed
    /// page type or start type overwrites the route, adds another descriptor and rebuilds the
    /// provider; Microsoft DI resolves the last descriptor added for a type.
    /// </summary>
    public void RegisterRoute(object routeName, Type pageType, RouterPageStartType startType = RouterPageStartType.SingleTop)
    {
        if (_routes.TryGetValue(routeName, out var existing) &&
            existing.PageType == pageType &&
            existing.PageStartType == startType)
        {
            // Treat repeated registration of the same route as idempotent so
            // callers can safely refresh their route tables without mutating
            // the DI container during navigation.
            return;
        }

        _routes[routeName] = new RouterPageModel(pageType, startType);
        // 注册主页面到DI容器
        if (startType == RouterPageStartType.NewInstance)
        {
            // Transient: each GetService call creates a new page.
            _services.AddTransient(pageType);
        }
        else // SingleTop
        {
            // Scoped services resolved straight from the root provider, as CreatePageInstance
            // does, give one instance per provider, so each rebuild starts fresh SingleTop
            // instances.
            _services.AddScoped(pageType);
        }
        
         // 注册视图模型
        var viewModelAttr = pageType.GetCustomAttributes(typeof(InjectViewModel), true).FirstOrDefault() as InjectViewModel;
        // The view model is registered with the same lifetime as its page. Only the first
        // InjectViewModel found, including inherited ones, is used.
        if (viewModelAttr != null)
        {
            if (startType == RouterPageStartType.NewInstance)
            {
                _services.AddTransient(viewModelAttr.ViewModelType);
            }
            else // SingleTop
            {
                _services.AddScoped(viewModelAttr.ViewModelType);
            }
        }
        
        // 重建ServiceProvider
        RebuildServiceProvider();
    }
    
     /// <param name="isClearCache"> 清空Frame同时清除Page 仅在主页设置与home 主体切换使用</param>
    public void SetHomeRoute(object routeName,bool isClearCache = false)
    {
        // Example: empty frame gives isEmptyOrRoot true. A page with back entries, a different
        // route and isClearCache false matches neither case, so the call only logs.
        var isEmptyOrRoot = _frame.Content == null || !_frame.CanGoBack;
        // GetCurrentRoute yields "home" for unregistered content, so an unregistered page counts
        // as a different route unless routeName equals "home".
        var isSwitchRoute = _frame.Content != null && !object.Equals(GetCurrentRoute(), routeName) && isClearCache;
        if (isEmptyOrRoot || isSwitchRoute)
        {
            // The frame is emptied synchronously, but the home navigation runs unawaited; its
            // failures are caught inside NavigateToHomeRouteAsync.
            ClearFrame(false);
            _ = NavigateToHomeRouteAsync(routeName);
        }
        else
        {
            NLogHelper.LogInfo($"SetHomeRoute {routeName} {isEmptyOrRoot} {isSwitchRoute} {isClearCache}");
        }
        
    }
    /// <summary>
    /// Returns false for an unregistered route instead of throwing. Only the attribute-based check
    /// is applied here.
    /// </summary>
    public Task<bool> CanNavigateTo(object routeName)
    {
        if (_routes.TryGetValue(routeName, out var routerPageModel))
        {
            return CanNavigateTo(routerPageModel); 
        }
        return Task.FromResult(false);
    }
    
    /// <summary>
    /// A supplied INavigateAuthService replaces the RequiresAuthAttribute check entirely. Without
    /// it, pages lacking the attribute are always allowed.
    /// </summary>
    private async Task<bool> CanNavigateTo(RouterPageModel pageModel,INavigateAuthService navigateAuthService = null)
    {
        if (navigateAuthService != null)
        {
            return await navigateAuthService.Auth();
        }
        var requiresAuth = pageModel.PageType.GetCustomAttributes(typeof(RequiresAuthAttribute), true).FirstOrDefault() as RequiresAuthAttribute;
        if (requiresAuth != null )
        {
            var isAuth = await CheckPageAuthFromUser(pageModel.PageType);
            if (!isAuth) 
            {
              return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Throws ArgumentException for an unknown route. On success it returns the page handed to the
    /// Frame, which may not be displayed yet. When access is refused it returns the current page,
    /// which can be null.
    /// </summary>
    public async Task<object> NavigateTo(object routeName, Dictionary<string, object> parameter = null,
        INavigateAuthService navigateAuthService = null)
    {
        if (_routes.TryGetValue(routeName, out var pageModel))
        {
            return await NavigateToInner(pageModel, parameter, navigateAuthService);
        }
        throw new ArgumentException($"路由 '{routeName}' 未注册");
    }
    
    private async Task<object> NavigateToInner(RouterPageModel pageModel,Dictionary<string, object> parameter = null,INavigateAuthService navigateAuthService = null)
    {
        var isNavigation = await CanNavigateTo(pageModel,navigateAuthService);
        if (isNavigation)
        {
           //获取页面
           var page = CreatePageInstance(pageModel);
           // The bool result of Frame.Navigate is not inspected, so a navigation cancelled in
           // OnFrameNavigating still returns the new page to the caller.
           OnPageNavigated(page, parameter);
           return page;
        }
        return GetCurrentPage();
    }
    private void OnPageNavigated(object page,Dictionary<string, object> parameter)
    {
        _frame.Navigate(page, parameter);
    }
    
    /// <summary>
    /// A cached instance is reused only for SingleTop routes. NewInstance routes resolve a new page
    /// every time and also store it in the cache. The view model is resolved and assigned to
    /// DataContext on every call, including cache hits.
    /// </summary>
    private object CreatePageInstance(RouterPageModel pageModel)
    {
        object pageInstance;
        if (_pageCacheStrategy.TryGet(pageModel.PageType, out var cachedPage) && pageModel.PageStartType != RouterPageStartType.NewInstance)
        {
            pageInstance = cachedPage;
        }
        else
        {
            // 获取页面实例
            var newPageInstance = _serviceProvider.GetService(pageModel.PageType);
            if (newPageInstance == null)
            {
                throw new InvalidOperationException("无法创建页面实例: " + pageModel.PageType.Name);
            }

            // Put runs for both start types, so a NewInstance page can occupy a cache slot keyed
            // by its type.
            _pageCacheStrategy.Put(pageModel.PageType, newPageInstance);
            pageInstance = newPageInstance;
        }

        // 获取视图模型类型
        var viewModelAttr = pageModel.PageType.GetCustomAttributes(typeof(InjectViewModel), true).FirstOrDefault() as InjectViewModel;
        if (viewModelAttr != null)
        {
           var viewModelInstance = _serviceProvider.GetService(viewModelAttr.ViewModelType); 
           if (viewModelInstance == null)
           {
               throw new InvalidOperationException("无法创建视图模型实例: " + viewModelAttr.ViewModelType.Name);
           }
           // DataContext is set through reflection on the page type's public DataContext property.
           // If the type has none, the assignment is skipped and no error is raised.
           pageModel.PageType.GetProperty("DataContext")?.SetValue(pageInstance, viewModelInstance);
        }

        return pageInstance;
    }

    /// <summary>
    /// Returns the key of the first route whose PageType equals the content's exact type. When
    /// nothing matches, including when Content is null, it returns "home".
    /// </summary>
    private object GetCurrentRoute()
    {
        var currentContent = _frame.Content;
        foreach (var route in _routes)
        {
            if (route.Value.PageType == currentContent?.GetType())
            {
                return route.Key;
            }
        }
        return "home";
    }
    
    /// <summary>
    /// Null when the Frame shows nothing or shows content that is not a Page.
    /// </summary>
    public Page GetCurrentPage()
    {
        return _frame.Content as Page;
    }
    
    /// <summary>
    /// FrameCanGoBack lets the current page and view model veto the move. OnNavigatedAway fires
    /// before the marker is set, and the marker must be on the Tag before Frame.GoBack runs so
    /// OnFrameNavigating accepts the Back. Exceptions from Frame.GoBack are logged and rethrown.
    /// </summary>
    public void GoBack()
    {
        var operationId = Interlocked.Increment(ref _goBackOperationSeed);
        _lastGoBackOperationId = operationId;
        NLogHelper.LogDebug($"[NavigationRouter] GoBack enter opId={operationId} {BuildFrameState()}");
        if (FrameCanGoBack(operationId, nameof(GoBack)))
        {
            var currentContent = _frame.Content;
            NLogHelper.LogDebug($"[NavigationRouter] GoBack before OnNavigatedAway opId={operationId} content={currentContent?.GetType().Name ?? "null"}");
            
            if (currentContent is IRouterPageLifecycle pageLifecycle)
            {
                pageLifecycle.OnNavigatedAway();
            }
            
            // 处理视图模型生命周期
            if (currentContent is FrameworkElement element && element.DataContext is IRouterViewModelLifecycle viewModelLifecycle)
            {
                viewModelLifecycle.OnNavigatedAway();
            }
            NLogHelper.LogDebug($"[NavigationRouter] GoBack after OnNavigatedAway opId={operationId} {BuildFrameState()}");
            
            _frame.Tag = _tagCodeGoBack;
            NLogHelper.LogDebug($"[NavigationRouter] GoBack tag set opId={operationId} tag={_tagCodeGoBack} {BuildFrameState()}");
            try
            {
                NLogHelper.LogDebug($"[NavigationRouter] GoBack invoke frame.GoBack opId={operationId} {BuildFrameState()}");
                _frame.GoBack();
                NLogHelper.LogDebug($"[NavigationRouter] GoBack frame.GoBack completed opId={operationId} {BuildFrameState()}");
            }
            catch (Exception ex)
            {
                NLogHelper.LogDebug($"[NavigationRouter] GoBack frame.GoBack exception opId={operationId} type={ex.GetType().Name} msg={ex.Message} {BuildFrameState()}");
                throw;
            }
        }
        else
        {
            NLogHelper.LogDebug($"[NavigationRouter] GoBack skipped opId={operationId} reason=FrameCanGoBackFalse {BuildFrameState()}");
        }
    }

    /// <summary>
    /// Notifies the current content that it is being left, removes back entries and sets Content to
    /// null. Then it either drops the page cache or notifies every other cached page as well.
    /// </summary>
    private void ClearFrame(bool clearCache = true)
    {
        NLogHelper.LogDebug($"[NavigationRouter] ClearFrame enter clearCache={clearCache} {BuildFrameState()}");
        var currentContent = _frame.Content;
        if (currentContent != null)
        {
            if (currentContent is IRouterPageLifecycle pageLifecycle)
            {
                pageLifecycle.OnNavigatedAway();
            }
            
            // 处理视图模型生命周期
            if (currentContent is FrameworkElement element && element.DataContext is IRouterViewModelLifecycle viewModelLifecycle)
            {
                viewModelLifecycle.OnNavigatedAway();
            }
        }
        NLogHelper.LogDebug($"[NavigationRouter] ClearFrame after currentContent cleanup clearCache={clearCache} {BuildFrameState()}");

        // 清除所有页面栈
        var backStackCountBefore = GetBackStackCount();
        // Removes at most _goBackMaxCount entries; see WhileByMaxCount.
        ClearBackStack();
        NLogHelper.LogDebug($"[NavigationRouter] ClearFrame backstack cleared clearCache={clearCache} before={backStackCountBefore} after={GetBackStackCount()} {BuildFrameState()}");
        _frame.Content = null;
        NLogHelper.LogDebug($"[NavigationRouter] ClearFrame content set null clearCache={clearCache} {BuildFrameState()}");

        // 清除所有页面缓存
        if (clearCache)
        {
            NLogHelper.LogDebug("[NavigationRouter] ClearFrame clear page cache " + BuildFrameState());
            _pageCacheStrategy.Clear();
        }
        else
        {
            // With the cache kept, the cached pages other than the one just handled get
            // OnNavigatedAway too, while their instances remain in the cache for reuse.
            var cachedPages = _pageCacheStrategy.GetAllCached();
            NLogHelper.LogDebug($"[NavigationRouter] ClearFrame process cached pages clearCache={clearCache} cachedCount={cachedPages.Count} {BuildFrameState()}");
            foreach (var (pageType, instance, cachedTime) in cachedPages)
            {
                if (pageType != null && instance != null && instance != currentContent)
                {
                    if (instance is IRouterPageLifecycle viewLifecycle)
                    {
                        viewLifecycle.OnNavigatedAway();
                    }
            
                    // 处理视图模型生命周期
                    if (instance is FrameworkElement element2 && element2.DataContext is IRouterViewModelLifecycle viewModelLifecycle)
                    {
                        viewModelLifecycle.OnNavigatedAway();
                    }
                }
            }
        }
        NLogHelper.LogDebug($"[NavigationRouter] ClearFrame exit clearCache={clearCache} {BuildFrameState()}");
    }

    /// <summary>
    /// Calls GoBack while FrameCanGoBack holds, at most _goBackMaxCount times. Any page or view
    /// model that refuses to be left stops the loop.
    /// </summary>
    public void GoHome()
    {
        WhileByMaxCount(() => FrameCanGoBack(), () =>
        {
            GoBack();
        }, _goBackMaxCount);
    }
    /// <summary>
    /// All three must agree. Content that is not a FrameworkElement, including null, makes
    /// viewModelCanGoBack false. Example: a Page whose DataContext is not IRouterViewModelLifecycle
    /// gives true for both lifecycle parts.
    /// </summary>
    private bool FrameCanGoBack(int operationId = 0, string source = "unknown")
    {
        var canGoBack = _frame.CanGoBack;
        var currentContent = _frame.Content;
        var pageCanGoBack = !(currentContent is IRouterPageLifecycle lifecycle) || lifecycle.CanNavigatedAway();
        var viewModelCanGoBack = currentContent is FrameworkElement element && (!(element.DataContext is IRouterViewModelLifecycle viewModelLifecycle) || viewModelLifecycle.CanNavigatedAway());
        canGoBack = canGoBack && pageCanGoBack && viewModelCanGoBack;
        // Only logs when a caller identifies itself; GoHome's condition uses the defaults and
        // stays silent.
        if (operationId > 0 || source != "unknown")
        {
            NLogHelper.LogDebug($"[NavigationRouter] FrameCanGoBack source={source} opId={operationId} canGoBack={canGoBack} frameCanGoBack={_frame.CanGoBack} pageCanGoBack={pageCanGoBack} viewModelCanGoBack={viewModelCanGoBack} {BuildFrameState()}");
        }
        return canGoBack;
    }
    /// <summary>
    /// Returns false when there is no auth service or no auth action; otherwise the service
    /// decides.
    /// </summary>
    private async Task<bool> CheckPageAuthFromUser(Type pageType)
    {
        if(_authService == null) 
        {
            return false;
        }
        var authAction = GetPageAuthAction(pageType);
        if(authAction == null)
        {
            return false;
        }
        // 调用服务层执行具体的认证逻辑
        var isAuth = await _authService.OnAuthAction(authAction);
        return isAuth;

    }
    private IPageAuthAction GetPageAuthAction(Type pageType)
    {
        var requiresAuth = pageType.GetCustomAttributes(typeof(RequiresAuthAttribute), true).FirstOrDefault() as RequiresAuthAttribute;
        if (requiresAuth != null)
        { 
            // A new action instance is created for each check through the parameterless
            // constructor. A type that is not IPageAuthAction yields null, so the page is refused.
            return Activator.CreateInstance(requiresAuth.AuthClassType) as IPageAuthAction;
        }
        return null;
    }

    private void Attached()
    {
       
    }

    /// <summary>
    /// Keeps the page cache, the DI providers and the event handlers, so the router can be reused
    /// after this call.
    /// </summary>
    public void Detached()
    {
         NLogHelper.LogDebug("[NavigationRouter] Detached enter " + BuildFrameState());
         ClearFrame(false);
         NLogHelper.LogDebug("[NavigationRouter] Detached exit " + BuildFrameState());
    }
    
    /// <summary>
    /// Clears the frame and the page cache first, while handlers are still attached, then unhooks
    /// events and disposes every tracked provider.
    /// </summary>
    public void Dispose()
    {
         NLogHelper.LogDebug("[NavigationRouter] Dispose enter " + BuildFrameState());
         ClearFrame();
         ClearFrameEventSubscriptions();
         DisposeServiceProvider();
         NLogHelper.LogDebug("[NavigationRouter] Dispose exit " + BuildFrameState());
    }

    private void ClearFrameEventSubscriptions()
    {
        WeakEventManager<Frame, NavigatingCancelEventArgs>.RemoveHandler(_frame, nameof(Frame.Navigating), OnFrameNavigating);
        WeakEventManager<Frame, NavigationEventArgs>.RemoveHandler(_frame, nameof(Frame.Navigated), OnFrameNavigated);
    }
    
    private void RebuildServiceProvider()
    {
        _serviceProvider = BuildAndTrackServiceProvider();
    }

    private void DisposeServiceProvider()
    {
        foreach (var serviceProvider in _ownedServiceProviders)
        {
            // Release provider-owned services that implement the DI disposal contract.
            serviceProvider.Dispose();
        }

        _ownedServiceProviders.Clear();
    }

    /// <summary>
    /// Providers that are not IDisposable are not tracked.
    /// </summary>
    private IServiceProvider BuildAndTrackServiceProvider()
    {
        var serviceProvider = _services.BuildServiceProvider();
        if (serviceProvider is IDisposable disposableServiceProvider)
        {
            _ownedServiceProviders.Add(disposableServiceProvider);
        }

        return serviceProvider;
    }

    /// <summary>
    /// The flag is set before NavigateTo so it is already in place when the Navigated event for the
    /// home page arrives. A refused home route returns the current page, which is null after
    /// ClearFrame, so the type check clears the flag.
    /// </summary>
    private async Task NavigateToHomeRouteAsync(object routeName)
    {
        _clearJournalAfterNextNavigate = true;
        try
        {
            var page = await NavigateTo(routeName);
            // When no navigation to the home page was started (for example, access was denied), the
            // flag is dropped so that an unrelated later navigation cannot clear the journal.
            if (!_routes.TryGetValue(routeName, out var routeModel) || page?.GetType() != routeModel.PageType)
            {
                _clearJournalAfterNextNavigate = false;
            }
        }
        catch (Exception ex)
        {
            // Home-route preparation happens asynchronously after ClearFrame.
            // Contain unexpected navigation failures here so the fire-and-forget
            // task never propagates them.
            _clearJournalAfterNextNavigate = false;
            NLogHelper.LogError($"[NavigationRouter] NavigateToHomeRouteAsync failed route={routeName}", ex);
        }
    }

    /// <summary>
    /// The condition is tested before each action, so a false condition runs nothing. Example: with
    /// maxCount 10 and 15 back entries, ClearBackStack removes 10 and leaves 5.
    /// </summary>
    private void WhileByMaxCount(Func<bool> condition, Action action, int maxCount)
    {
        while (condition.Invoke())
        {
            action.Invoke();
            maxCount--;
            if (maxCount <= 0)
            {
                break;
            }
        }
    }

    private void ClearBackStack()
    {
        WhileByMaxCount(() => _frame.CanGoBack, () => { _frame.RemoveBackEntry(); }, _goBackMaxCount);
    }

    /// <summary>
    /// BackStack is enumerated to count its entries; a null BackStack counts as 0.
    /// </summary>
    private int GetBackStackCount()
    {
        if (_frame.BackStack == null)
        {
            return 0;
        }

        var count = 0;
        foreach (var _ in _frame.BackStack)
        {
            count++;
        }
        return count;
    }

    /// <summary>
    /// Builds a diagnostic summary for log lines only. Hash codes tell router and Frame instances
    /// apart.
    /// </summary>
    private string BuildFrameState()
    {
        var content = _frame.Content?.GetType().Name ?? "null";
        var tag = _frame.Tag?.ToString() ?? "null";
        return $"routerId={GetHashCode()} frameId={_frame.GetHashCode()} tag={tag} canGoBack={_frame.CanGoBack} backStack={GetBackStackCount()} content={content}";
    }
    
}


/// <summary>
/// Immutable pair of page type and start type stored for each route key.
/// </summary>
internal class RouterPageModel
{
    public readonly Type PageType;
    public readonly RouterPageStartType PageStartType;
    
    public RouterPageModel(Type pageType, RouterPageStartType pageStartType)
    {
        PageType = pageType;
        PageStartType = pageStartType;
    }
}
