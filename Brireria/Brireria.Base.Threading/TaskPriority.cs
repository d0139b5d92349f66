namespace Brireria.Base.Threading;

/// <summary>
/// 后台任务优先级。现有调用方只用 Medium 一档。
/// </summary>
public enum TaskPriority
{
    Medium,
}
