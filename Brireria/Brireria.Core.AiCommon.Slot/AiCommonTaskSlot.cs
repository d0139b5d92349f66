/*
 * A process-wide single-holder lock: TryAcquire atomically flips _held from 0 to 1, and only the
 * caller that got true should call Release.
 */
namespace Brireria.Core.AiCommon.Slot;

/// <summary>
/// AI 生成通道：同一时刻只许一个提交、续接、重试或启动落图占用。
/// </summary>
public sealed class AiCommonTaskSlot
{
    /// <summary>
    /// 0 means free, 1 means held.
    /// </summary>
    private int _held;

    /// <summary>全程序共用的通道</summary>
    public static AiCommonTaskSlot Instance { get; } = new();

    /// <summary>通道空闲时占用并返回 true</summary>
    public bool TryAcquire() => Interlocked.CompareExchange(ref _held, 1, 0) == 0;

    public void Release() => Interlocked.Exchange(ref _held, 0);

    public bool IsHeld => Volatile.Read(ref _held) != 0;
}
