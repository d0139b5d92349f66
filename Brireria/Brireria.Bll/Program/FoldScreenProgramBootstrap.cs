/*
 * Works out a program's fold edit mode from the device and writes it into the playlist, sharing
 * one running task per program UUID. ResolveFoldEditModeForNewProgramAsync queries the device's
 * fold-screen configuration and maps every failure, and every value other than TwoFold or
 * ThreeFold, to NotFold. StartBootstrapForProgramAsync runs that resolution, the playlist update
 * and the onApplied callback as one task. The task is kept in a shared dictionary while it runs,
 * so a second start, TryGetPendingBootstrap or EnsureBootstrapCompletedAsync for the same UUID
 * reuses or awaits it. Modes travel as int values of FoldEditMode.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using BLL.Program;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Device.Control;
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Program;

/// <summary>
/// 播单列表与详情解析并发执行，避免详情晚到时内存仍为 fold=0 而误判为单屏。
/// TryApply 后由调用方执行折叠自动排版与 TriggerSave，无需重开编辑窗口。
/// </summary>
public static class FoldScreenProgramBootstrap
{
    /// <summary>
    /// Public default that callers can pass as the timeout argument.
    /// </summary>
    public static readonly TimeSpan DefaultResolveTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Bootstrap tasks keyed by program UUID with ordinal comparison. A continuation removes each
    /// entry once its task ends.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<int>> PendingByProgramUuid =
        new(StringComparer.Ordinal);

    /// <summary>
    /// 与 GET 查询并发启动。超时或失败 → FoldEditMode.NotFold（单屏默认）。
    /// 两折/三折依赖设备当前 foldSpecialMode，非本机 Layout.Setxywh 可判断。
    /// </summary>
    public static async Task<int> ResolveFoldEditModeForNewProgramAsync(
        DeviceModel device,
        PlayControlService playControlService,
        TimeSpan timeout)
    {
        // 硬门控：未在设备能力集暴露折叠屏或显式不支持，直接单屏收敛，忽略历史 foldSpecialMode 返回值。
        // 避免关闭折叠能力后上机继续触发折叠自动排版。
        if (device.SFConfig?.ConfigInfo?.PlayManager?.FoldScreen?.IsSupport != true)
        {
            return (int)FoldEditMode.NotFold;
        }

        try
        {
            // Any exception thrown by the query falls to the catch below and becomes NotFold.
            var result = await playControlService.GetFoldScreenConfigAsync(device, timeout).ConfigureAwait(false);
            if (!result.IsSuccess || result.Data == null)
            {
                NLogHelper.LogError($"FoldScreen bootstrap GET failed: {result.Message}");
                return (int)FoldEditMode.NotFold;
            }

            int foldSpecialMode = result.Data.FoldSpecialMode;
            NLogHelper.LogInfo($"FoldScreen bootstrap foldSpecialMode={foldSpecialMode}");
            // Only values equal to TwoFold or ThreeFold pass through; any other value the device
            // reports becomes NotFold.
            return foldSpecialMode is (int)FoldEditMode.TwoFold or (int)FoldEditMode.ThreeFold
                ? foldSpecialMode
                : (int)FoldEditMode.NotFold;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("FoldScreen bootstrap GET timeout or error, fallback foldEditMode=0", ex);
            return (int)FoldEditMode.NotFold;
        }
    }

    /// <summary>查询该播单是否已有进行中的 bootstrap（历史区复制时沿用）。</summary>
    public static bool TryGetPendingBootstrap(string? programUuid, out Task<int> pendingTask)
    {
        // The out value is preset to a completed NotFold task, so callers can await it even when
        // false is returned.
        pendingTask = Task.FromResult((int)FoldEditMode.NotFold);
        if (string.IsNullOrEmpty(programUuid))
            return false;
        // A finished task still waiting for its continuation to remove it counts as absent.
        if (PendingByProgramUuid.TryGetValue(programUuid, out var pending) && !pending.IsCompleted)
        {
            pendingTask = pending;
            return true;
        }
        return false;
    }

    /// <summary>
    /// 与 ProgramDetailMiniFlyout 等并发启动 bootstrap；详情解析缺 foldEditMode 时复用同一 Task。
    /// 回填仅写 PlayList，完成后不再 Reopen，由编辑页 ApplyAutoLayoutAfterFoldEditModeBootstrap。
    /// </summary>
    public static Task<int> StartBootstrapForProgramAsync(
        string? programUuid,
        string expectedDeviceSn,
        DeviceModel device,
        PlayControlService playControlService,
        TimeSpan timeout,
        Action<string, int>? onApplied = null)
    {
        if (string.IsNullOrEmpty(programUuid))
            return Task.FromResult((int)FoldEditMode.NotFold);

        // A still-running bootstrap for the same UUID is returned as is. Callers then share one
        // query and one playlist write, and the first caller's timeout and callback apply.
        if (PendingByProgramUuid.TryGetValue(programUuid, out var existing) && !existing.IsCompleted)
            return existing;

        var bootstrapTask = RunBootstrapAndApplyAsync(
            programUuid,
            expectedDeviceSn,
            device,
            playControlService,
            timeout,
            onApplied);
        // The entry is stored before the continuation is attached. The continuation removes it
        // whether the task succeeds or faults.
        PendingByProgramUuid[programUuid] = bootstrapTask;
        // The continuation runs on the default scheduler and only logs faults.
        // RunBootstrapAndApplyAsync catches its own exceptions, so the returned task normally
        // completes with a mode.
        _ = bootstrapTask.ContinueWith(
            t =>
            {
                PendingByProgramUuid.TryRemove(programUuid, out _);
                if (t.IsFaulted && t.Exception != null)
                    NLogHelper.LogError($"FoldScreen bootstrap task faulted uuid={programUuid}", t.Exception.GetBaseException());
            },
            TaskScheduler.Default);
        return bootstrapTask;
    }

    public static Task EnsureBootstrapCompletedAsync(string? programUuid)
    {
        // Returns a completed task when nothing is pending, so awaiting an unknown or finished
        // UUID returns at once.
        return TryGetPendingBootstrap(programUuid, out var pending) ? pending : Task.CompletedTask;
    }

    private static async Task<int> RunBootstrapAndApplyAsync(
        string programUuid,
        string expectedDeviceSn,
        DeviceModel device,
        PlayControlService playControlService,
        TimeSpan timeout,
        Action<string, int>? onApplied)
    {
        int mode = (int)FoldEditMode.NotFold;
        try
        {
            // Same capability gate as in the resolver. It is checked here first so the skip is
            // logged with SN and UUID and no playlist write happens.
            if (device.SFConfig?.ConfigInfo?.PlayManager?.FoldScreen?.IsSupport != true)
            {
                NLogHelper.LogInfo($"FoldScreen bootstrap skip: FoldScreen unsupported sn={expectedDeviceSn} uuid={programUuid}");
                return mode;
            }

            mode = await ResolveFoldEditModeForNewProgramAsync(device, playControlService, timeout).ConfigureAwait(false);
            // Compares the SN captured at start with the device object's SN after the await. If
            // they differ, the result is discarded and NotFold is returned without touching the
            // playlist.
            if (!string.Equals(expectedDeviceSn, device.Sn, StringComparison.Ordinal))
            {
                NLogHelper.LogWarn(
                    $"FoldScreen bootstrap discarded: device sn changed expected={expectedDeviceSn} actual={device.Sn} uuid={programUuid}");
                return (int)FoldEditMode.NotFold;
            }

            // When ApplyFoldEditMode returns false, the callback is skipped but the resolved mode
            // is still returned.
            if (!PlayListService.Instance.ApplyFoldEditMode(programUuid, mode))
            {
                NLogHelper.LogWarn(
                    $"FoldScreen bootstrap apply skipped: playlist missing or unchanged uuid={programUuid} mode={mode}");
                return mode;
            }

            NLogHelper.LogInfo(
                $"FoldScreen bootstrap applied uuid={programUuid} mode={mode} sn={expectedDeviceSn}");

            try
            {
                // Because of ConfigureAwait(false), the callback may run off the caller's thread.
                // Its exceptions are logged and do not change the returned mode.
                onApplied?.Invoke(programUuid, mode);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"FoldScreen bootstrap onApplied failed uuid={programUuid}", ex);
            }

            return mode;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(
                $"FoldScreen bootstrap failed uuid={programUuid}, fallback mode={(int)FoldEditMode.NotFold}",
                ex);
            // Any other failure also ends as NotFold, so the task does not fault.
            return (int)FoldEditMode.NotFold;
        }
    }
}
