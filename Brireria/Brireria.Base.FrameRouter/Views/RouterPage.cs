/*
 * Base page with empty, overridable lifecycle hooks. CanNavigatedAway is not virtual and returns
 * true, so the router always lets it be left.
 */
using System.Windows.Controls;
using System.Collections.Generic;

namespace Brireria.Base.FrameRouter.Views;


public class RouterPage : Page,IRouterPageLifecycle
{
    public virtual void OnNavigatedTo(Dictionary<string, object> parameter = null)
    {
    }
    public virtual void OnPageShow()
    {
        
    }
    public virtual void OnPageHide()
    {
        
    }
    public bool CanNavigatedAway() 
    {
        return true;
    }
    public virtual void OnNavigatedAway()
    {
    }
}
