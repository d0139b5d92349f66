/*
 * Decides whether a device's current program may be downloaded for one-click sync, combining the
 * play-state query with a partial-update fallback. ResolveAsync points the shared
 * DeviceProgramService at the device, reads the play state and maps it to a PlaybackContext. When
 * nothing is playing or the query fails, it asks PartialUpdateService whether partial-update files
 * exist, but only on devices with monitoring-control support. The partial path also needs the
 * ProgramCompressPartialUpdate capability; without it, the context disallows download.
 */
using System;
using System.Threading.Tasks;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Bll.JTTraffic;
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Program
{
    /// <summary>
    /// 以业务协议查询当前播放节目（无播放、监控支持下尝试局部文件），供一键同步等功能使用。
    /// </summary>
    public static class ProgramProtocolPlaybackResolver
    {
        /// <summary>
        /// 以 identifier 作为后续下载接口的唯一入参（对齐安卓 APP）；
        /// 无播放或暂停禁止同步；仅局部更新且支持监控时允许同步并走局部路径。
        /// </summary>
        public sealed class PlaybackContext
        {
            /// <summary>是否允许继续下载 / 一键同步</summary>
            public bool CanDownload { get; init; }

            /// <summary>播放中业务节目唯一标识，仅播放中有值；后续下载接口 loadName 直接传此值</summary>
            public string? Identifier { get; init; }

            /// <summary>是否仅因存在局部更新文件而允许下载</summary>
            public bool IsPartialUpdateOnly { get; init; }

            /// <summary>展示名称（name），可选</summary>
            public string? ProgramDisplayName { get; init; }
        }

        /// <summary>
        /// 解析设备“正确节目”业务唯一标识：
        /// - 播放中（status==1）→ 返回 identifier，后续由调用方直接用作下载 loadName；
        /// - 暂停中（status==2）或未播放（status==0）→ 不允许下载；
        /// - 查询失败/无 identifier 且无支持的局部更新 → 不允许下载。
        /// </summary>
        public static async Task<PlaybackContext> ResolveAsync(DeviceModel device)
        {
            // Setting the device on the shared singleton replaces the device any other
            // DeviceProgramService caller was using.
            DeviceProgramService.Instance.SetDeviceModel(device);
            var programInfoResult = await DeviceProgramService.Instance.GetPlayState();
            if (programInfoResult.IsSuccess && programInfoResult.Data != null)
            {
                var programInfo = programInfoResult.Data;
                // Status 1 returns here and status 2 is refused. Any other status, such as 0,
                // continues to the partial-update fallback below.
                if (programInfo.statusCode == 1)
                {
                    return BuildPlayingContext(device, programInfo);
                }

                if (programInfo.statusCode == 2)
                {
                    NLogHelper.LogDebug($"节目协议：设备【{device.Sn}】节目暂停中，不可下载");
                    return NotDownloadable();
                }
            }
            else
            {
                NLogHelper.LogDebug($"节目协议：设备【{device.Sn}】GetPlayState 无有效数据，尝试局部更新回退，Code: {programInfoResult.Code}");
            }

            // Files are queried only when monitoring control is supported. For example, a failed
            // play-state query on a device without that support ends as not downloadable.
            bool canSync = device.GetIsSupportMonitoringControl();
            if (canSync)
            {
                canSync = await HasPartialUpdateFilesAsync(device);
            }

            return canSync ? BuildPartialUpdateOnlyContext(device) : NotDownloadable();
        }

        private static PlaybackContext BuildPlayingContext(DeviceModel device, Core.Device.Program.Model.ProgramInfo programInfo)
        {
            // A playing program without an identifier goes straight to the partial-update context,
            // skipping the monitoring and file checks used in ResolveAsync.
            if (string.IsNullOrEmpty(programInfo.identifier))
            {
                return BuildPartialUpdateOnlyContext(device);
            }

            return new PlaybackContext
            {
                CanDownload = true,
                Identifier = programInfo.identifier,
                IsPartialUpdateOnly = false,
                ProgramDisplayName = string.IsNullOrEmpty(programInfo.name) ? null : programInfo.name
            };
        }

        private static PlaybackContext BuildPartialUpdateOnlyContext(DeviceModel device)
        {
            // This capability gate applies to both partial routes: the fallback from ResolveAsync
            // and a playing program without an identifier.
            if (!device.GetIsSupportProgramCompressPartialUpdate())
            {
                NLogHelper.LogInfo($"节目协议：设备【{device.Sn}】仅局部更新场景，未开启 ProgramCompressPartialUpdate 能力集，不允许下载");
                return NotDownloadable();
            }

            NLogHelper.LogInfo($"节目协议：设备【{device.Sn}】仅局部更新场景，允许下载");
            return new PlaybackContext
            {
                CanDownload = true,
                Identifier = null,
                IsPartialUpdateOnly = true,
                ProgramDisplayName = null
            };
        }

        private static PlaybackContext NotDownloadable()
        {
            return new PlaybackContext
            {
                CanDownload = false,
                Identifier = null,
                IsPartialUpdateOnly = false,
                ProgramDisplayName = null
            };
        }

        private static Task<bool> HasPartialUpdateFilesAsync(DeviceModel device)
        {
            // Turns the callback API into a task that completes only when the callback fires.
            // TrySetResult ignores any repeated invocation.
            var tcs = new TaskCompletionSource<bool>();
            // Also sets the device on a shared singleton, replacing the device used by other
            // callers of PartialUpdateService.
            PartialUpdateService.Instance.SetDeviceModel(device);
            // The result is true only when the outer result and its Data both report success and
            // at least one file name is listed. A null result or null FileNames gives false.
            PartialUpdateService.Instance.GetPartialUpdate(result =>
                tcs.TrySetResult(result != null && result.IsSuccess
                                 && result.Data is { IsSuccess: true } &&
                                 result.Data.FileNames is { Length: > 0 }));
            return tcs.Task;
        }
    }
}
