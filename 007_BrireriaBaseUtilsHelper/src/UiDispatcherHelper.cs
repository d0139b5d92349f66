using System;
using System.Windows.Threading;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 投递到 UI 线程
/// </summary>
public static class UiDispatcherHelper
{
    public static void Post(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
    {
        TaskAsyncHelper.ToUiDispatcher(action, true, priority);
    }
}
