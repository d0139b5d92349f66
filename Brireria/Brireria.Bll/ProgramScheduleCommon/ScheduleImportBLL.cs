/*
 * Imports schedules from an exported folder. ImportSchedule finds the folder holding command.json
 * and runs ImportProgramInfo for each entry, stopping at the first entry that fails. Each entry
 * reads its relation and constraint files from program/<Url or Name>/ and imports every referenced
 * playlist through ImportPlaylist, which copies media with CopyMedia and stores the playlist. It
 * then builds one ScheduleData linking the constraints to the new playlists and saves it. The
 * scheduleNames and programNames lists are shared across entries and grow with each name taken, so
 * names stay unique within one run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Schedule;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.USBProgram;
using BLL.Program;
using Config;

namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 排期导入：读回 ScheduleExportBLL 导出的目录（command.json、program/排期名/ 的协议文件、media/），
/// 节目、排期与节目约束写入数据库，重名时改名
/// </summary>
public static class ScheduleImportBLL
{
    /// <summary>
    /// The relation file is read from each program folder; it lists constraint sources and, under
    /// each constraint, its playlist files.
    /// </summary>
    private const string RelationFileName = "playSolutionRelation.json";

    /// <summary>
    /// 读命令文件，文件不在或读不出时为 null
    /// </summary>
    public static USBProgramJsonModel? GetJsonFileData(string commandFilePath)
    {
        return FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(commandFilePath);
    }

    /// <summary>
    /// 导入所选目录里的排期（命令文件里的每一项）
    /// </summary>
    public static bool ImportSchedule(string selectedPath, List<string> scheduleNames, List<string> programNames,
        Action<ProgressStatus, int, string> updateProgress, CancellationToken cancellationToken)
    {
        var importPath = ImportExportShared.GetImportPath(selectedPath);
        var programInfos = GetJsonFileData(Path.Combine(importPath, "command.json"))?.ProgramInfos;
        // A missing, unreadable or empty command file reports Failed with a no-schedule message
        // and imports nothing.
        if (programInfos == null || programInfos.Count == 0)
        {
            NLogHelper.LogError("ImportSchedule command.json empty");
            updateProgress?.Invoke(ProgressStatus.Failed, 0, ResourceDictionaryManager.GetResource("Program_BatchImport_NoSchedule"));
            return false;
        }

        // All short-circuits: once an entry returns false, later entries are not imported, and
        // entries already imported stay in the database.
        return programInfos.All(info => ImportProgramInfo(importPath, info, scheduleNames, programNames, updateProgress, cancellationToken));
    }

    /// <summary>
    /// 导入命令文件里的一项。失败时以 Failed 报出原因；取消时只返回 false。
    /// </summary>
    internal static bool ImportProgramInfo(string importPath, ProgramInfo programInfo, List<string> scheduleNames, List<string> programNames,
        Action<ProgressStatus, int, string> updateProgress, CancellationToken cancellationToken)
    {
        try
        {
            // Url names the folder when it is set; otherwise the schedule name is used.
            var folder = Path.Combine(importPath, "program", programInfo.Url ?? programInfo.Name);
            var relation = iJsonConvert.DeserializeObject<PlaySolutionRelation>(File.ReadAllText(Path.Combine(folder, RelationFileName)));
            // Constraint links from all relations are flattened into one list. A null relation or
            // a null constraint list yields an empty list.
            var constraintsRelations = relation?.Relations?.SelectMany(r => r.ScheduleConstraints ?? []).ToList() ?? [];
            // 出播时间段按文件与 id 查
            var constraints = constraintsRelations.Select(c => c.ConstraintSource).Distinct()
                .SelectMany(source => iJsonConvert.DeserializeObject<ScheduleConstraints>(File.ReadAllText(Path.Combine(folder, source)))?.Constraints
                    .Select(c => (source, c)) ?? [])
                .ToDictionary(x => (x.source, x.c.Id), x => x.c);
            // Protocol parsing counts as done in one step, so this stage reports only 100.
            updateProgress?.Invoke(ProgressStatus.ProtocolProcessing, 100, "");

            // Each playlist file is imported once even when several constraints point at it.
            var playlistSources = constraintsRelations.SelectMany(c => c.PlaylistRelations ?? []).Select(p => p.PlaylistSource).Distinct().ToList();
            var playlists = new Dictionary<string, PlayListData>();
            for (var i = 0; i < playlistSources.Count; i++)
            {
                var playlist = ImportPlaylist(importPath, Path.Combine(folder, playlistSources[i]), programNames, cancellationToken);
                if (playlist == null)
                {
                    // Fail reports only when the import was not canceled. Playlists added by
                    // earlier iterations remain stored.
                    return Fail(updateProgress, cancellationToken);
                }
                playlists[playlistSources[i]] = playlist;
                // Progress counts finished playlist files using integer division: with 3 files it
                // reports 33, 66 and 100.
                updateProgress?.Invoke(ProgressStatus.MediaCopy, (i + 1) * 100 / playlistSources.Count, "");
            }

            // The schedule's resolution comes from the first imported playlist; with no playlists
            // it is 0×0.
            var first = playlists.Values.FirstOrDefault();
            var scheduleData = new ScheduleData
            {
                Name = GetUniqueName(programInfo.Name, scheduleNames, NormalSingleton<ScheduleListService>.Instance.CheckScheduleNameIsExists),
                Width = first?.Width ?? 0,
                Height = first?.Height ?? 0,
                RelationList = constraintsRelations
                    .SelectMany(c => (c.PlaylistRelations ?? []).Select(p => (constraint: constraints[(c.ConstraintSource, c.ConstraintId)], playlist: playlists[p.PlaylistSource])))
                    .Select(x => new Schedule2Playlist
                    {
                        PlaylistUuid = x.playlist.Uuid,
                        ConstraintName = x.constraint.Name,
                        ConstraintPriority = x.constraint.Priority,
                        ConstraintStartTime = x.constraint.StartTime,
                        ConstraintEndTime = x.constraint.EndTime,
                        ConstraintCron = x.constraint.Cron?.FirstOrDefault(),
                        ConstraintIsCheckAllDay = x.constraint.isAllDay == true,
                    }).ToList(),
            };
            // 新的排期 uuid 与节目约束随复制写入
            if (!NormalSingleton<ScheduleListService>.Instance.CopyScheduleData(ref scheduleData))
            {
                // A failed save reports the generic failure, and the playlists added above are not
                // removed.
                return Fail(updateProgress, cancellationToken);
            }

            updateProgress?.Invoke(ProgressStatus.Finish, 100, "");
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation, raised through ImportPlaylist or CopyMedia, ends the entry with false
            // and no Failed report.
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Newtonsoft.Json.JsonException or KeyNotFoundException)
        {
            NLogHelper.LogError(LogModuleType.Program, $"ImportSchedule {programInfo.Name} failed", ex);
            // A constraint or playlist key missing from the lookups above arrives here as
            // KeyNotFoundException and is reported like a read or parse failure.
            return Fail(updateProgress, cancellationToken);
        }
    }

    /// <summary>
    /// 读一个节目文件，素材拷入本机、换新 uuid、重名改名后存入数据库；失败时为 null
    /// </summary>
    private static PlayListData? ImportPlaylist(string importPath, string playlistFile, List<string> programNames, CancellationToken cancellationToken)
    {
        // This check runs before each playlist so that a cancel stops between files; CopyMedia
        // checks again after each failed copy.
        cancellationToken.ThrowIfCancellationRequested();
        var playlist = iJsonConvert.DeserializeObject<PlayListData>(File.ReadAllText(playlistFile));
        if (playlist == null || !CopyMedia(importPath, playlist, cancellationToken))
        {
            return null;
        }
        // A fresh uuid keeps the imported playlist from colliding with one already stored,
        // including one imported earlier from the same folder.
        playlist.Uuid = Guid.NewGuid().ToString();
        // Only names taken earlier in this run are checked; the callback always answers false, so
        // names already in the database are not consulted.
        playlist.Name = GetUniqueName(playlist.Name, programNames, _ => false);
        return NormalSingleton<PlayListService>.Instance.AddPlayList(playlist) ? playlist : null;
    }

    /// <summary>
    /// 节目里控件引用的素材从导出目录的 media/ 拷到本机素材目录，控件改指向拷贝
    /// </summary>
    private static bool CopyMedia(string importPath, PlayListData playlist, CancellationToken cancellationToken)
    {
        // Media widgets are gathered from each scene page and from the content of every container.
        // Scenes without a page, and null containers or contents, are skipped.
        var widgets = playlist.SceneItems.Where(s => s?.Page != null)
            .SelectMany(s => s.Page.Widgets.Concat(s.Page.WidgetContainers.SelectMany(c => c?.Contents?.Widgets ?? [])));
        foreach (var widget in widgets)
        {
            var source = string.IsNullOrEmpty(widget?.DataSource) ? null : Path.Combine(importPath, "media", widget.DataSource);
            if (source == null || !File.Exists(source))
            {
                // A widget with no data source, or whose file is absent from media/, keeps its
                // current reference and does not fail the import.
                continue;
            }
            var dest = CommonFolderHelper.GetConfigPath(widget.DataSource, "Media");
            // An identical file already at dest is reused; otherwise the copy must succeed.
            if (!ImportExportShared.ShouldSkipMediaCopy(source, dest) &&
                ImportExportShared.CopyFileToDesPath(source, dest, null, cancellationToken) != ResultStatus.Success)
            {
                // A canceled copy is turned into OperationCanceledException so that
                // ImportProgramInfo returns without reporting failure. Any other copy failure
                // returns false.
                cancellationToken.ThrowIfCancellationRequested();
                return false;
            }
            // The widget is repointed only once the file is in place, whether it was copied now or
            // already present.
            widget.OriginalDataSource = dest;
        }
        return true;
    }

    /// <summary>
    /// 重名时依次加 (1)、(2)…，取用的名称记入 names
    /// </summary>
    private static string GetUniqueName(string name, List<string> names, Func<string, bool> existsElsewhere)
    {
        var unique = name;
        // The suffix is always added to the original name: with A and A(1) taken, the result is
        // A(2), not A(1)(1).
        for (var i = 1; names.Contains(unique) || existsElsewhere(unique); i++)
        {
            unique = $"{name}({i})";
        }
        // Recording the name lets later schedules or playlists in the same run avoid it.
        names.Add(unique);
        return unique;
    }

    /// <summary>
    /// Always returns false, so callers can return its result directly; a pending cancel suppresses
    /// the Failed report.
    /// </summary>
    private static bool Fail(Action<ProgressStatus, int, string> updateProgress, CancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested)
        {
            updateProgress?.Invoke(ProgressStatus.Failed, 0, ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry"));
        }
        return false;
    }
}
