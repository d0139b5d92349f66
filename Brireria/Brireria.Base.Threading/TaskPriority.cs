namespace Brireria.Base.Threading;

/// <summary>
/// 后台任务优先级。只有一档；Normal 是 Medium 的另一种写法。
/// </summary>
public enum TaskPriority
{
    Medium,
    Normal = Medium,
}
