/*
 * Imports every entry listed in command.json under the import path, one at a time, through the
 * shared batch runner. The same scheduleNames and programNames lists are handed to each import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Brireria.Core.Program.Models.JsonModel.USBProgram;

namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 批量导入排期：命令文件里的每一项依次导入
/// </summary>
public static class BatchScheduleImportBLL
{
    public static BatchImportExportResult Import(string selectedPath, List<string> scheduleNames, List<string> programNames,
        Action<int, int, int> progress, CancellationToken cancellationToken)
    {
        var importPath = ImportExportShared.GetImportPath(selectedPath);
        // If the read returns null or has no list, the list is empty, so the batch reports Success
        // with 0 of 0.
        var programInfos = ScheduleImportBLL.GetJsonFileData(Path.Combine(importPath, "command.json"))?.ProgramInfos ?? new List<ProgramInfo>();
        // The failure-code callback is discarded, so a failed import is reported with code Unknown
        // unless the token was cancelled.
        return BatchImportExportResult.Run(programInfos, info => info.Name,
            (info, updateProgress, _) => ScheduleImportBLL.ImportProgramInfo(importPath, info, scheduleNames, programNames, updateProgress, cancellationToken),
            progress, cancellationToken);
    }
}
