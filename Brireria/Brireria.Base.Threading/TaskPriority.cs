namespace Brireria.Base.Threading;

/// <summary>
/// 后台任务优先级。调用方写作 Normal 或 Medium，是同一档。
/// </summary>
public enum TaskPriority
{
    Normal,
    Medium = Normal,
}
