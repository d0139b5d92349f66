namespace Brireria.Base.Threading;

/// <summary>
/// UI 线程调度优先级，数值与 WPF 的 DispatcherPriority 相同，交给 WPF Dispatcher 时按数值换算
/// </summary>
public enum UiDispatchPriority
{
    ApplicationIdle = 2,
    Background = 4,
    Normal = 9,
    User = 9,
    Send = 10,
}
