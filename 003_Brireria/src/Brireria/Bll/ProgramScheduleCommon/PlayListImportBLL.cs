using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 节目导入：读回 PlayListExportBLL（或排期导出）写出的目录，命令文件里每一项的节目存入数据库，重名时改名
/// </summary>
public static class PlayListImportBLL
{
    public static bool ImportPlayList(string selectedPath, List<string> programNames,
        Action<ProgressStatus, int, string> updateProgress, CancellationToken cancellationToken)
    {
        var importPath = ImportExportShared.GetImportPath(selectedPath);
        var programInfos = ScheduleImportBLL.GetJsonFileData(Path.Combine(importPath, "command.json"))?.ProgramInfos;
        if (programInfos == null || programInfos.Count == 0)
        {
            NLogHelper.LogError("ImportPlayList command.json empty");
            updateProgress?.Invoke(ProgressStatus.Failed, 0, ResourceDictionaryManager.GetResource("Program_Import_Failed_ProgramNotExist"));
            return false;
        }

        try
        {
            // 每项的 program/名称/ 下，playSolutionRelation.json 列出节目文件
            var files = programInfos.Select(info => Path.Combine(importPath, "program", info.Url ?? info.Name))
                .SelectMany(folder => (iJsonConvert.DeserializeObject<PlaySolutionRelation>(File.ReadAllText(Path.Combine(folder, "playSolutionRelation.json")))?.Relations ?? [])
                    .SelectMany(r => r.ScheduleConstraints ?? []).SelectMany(c => c.PlaylistRelations ?? [])
                    .Select(p => Path.Combine(folder, p.PlaylistSource)))
                .Distinct().ToList();
            updateProgress?.Invoke(ProgressStatus.ProtocolProcessing, 100, "");
            for (var i = 0; i < files.Count; i++)
            {
                if (ScheduleImportBLL.ImportPlaylist(importPath, files[i], programNames, cancellationToken) == null)
                {
                    return ScheduleImportBLL.Fail(updateProgress, cancellationToken);
                }
                updateProgress?.Invoke(ProgressStatus.MediaCopy, (i + 1) * 100 / files.Count, "");
            }
            updateProgress?.Invoke(ProgressStatus.Finish, 100, "");
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Newtonsoft.Json.JsonException)
        {
            NLogHelper.LogError(LogModuleType.Program, "ImportPlayList failed", ex);
            return ScheduleImportBLL.Fail(updateProgress, cancellationToken);
        }
    }
}
