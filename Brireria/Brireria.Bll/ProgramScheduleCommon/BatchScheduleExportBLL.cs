/*
 * Exports several schedules for one device into one chosen directory. Each schedule runs through
 * ScheduleExportBLL.ExportSchedule under the shared batch runner, which stops at the first failure
 * or cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;

namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 批量导出排期到同一目录，命令文件里每个排期一项
/// </summary>
public static class BatchScheduleExportBLL
{
    public static BatchImportExportResult Export(List<ScheduleData> scheduleDatas, DeviceModel deviceModel, string selectedPath,
        Action<int, int, int> progress, CancellationToken cancellationToken)
    {
        // The export's failure callback is passed through, so its error code reaches the batch
        // result.
        return BatchImportExportResult.Run(scheduleDatas, schedule => schedule.Name,
            (schedule, updateProgress, onFailure) => ScheduleExportBLL.ExportSchedule(schedule, deviceModel, selectedPath, false,
                updateProgress, cancellationToken, onFailure: onFailure),
            progress, cancellationToken);
    }
}
