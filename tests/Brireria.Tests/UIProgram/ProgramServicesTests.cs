/*
 * Runs two Program module services without their views: an import from a device whose program list
 * holds 25 entries, awaited through the task manager's per-task handler, and a play list export
 * with no device. The import needs the SQLite schema and a stored play list first; the export
 * writes under a temporary folder that is deleted even when an assertion fails.
 */
using System.IO;
using System.Text.Json.Nodes;
using BLL.Program;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.ProgramImport;
using Brireria.Core.ProgramImport.Model;
using Brireria.Tests.DeviceServices;
using Config;
using DeviceStandIn;
using Xunit;

namespace Brireria.Tests.UIProgram;

/// <summary>
/// The Program module's services below their WPF views: the import from a device that lists its
/// programs a page at a time and the program list's export with no device selected (the BLL that
/// its view model runs in the background).
/// </summary>
[Collection(DataDirCollection.Name)]
public class ProgramServicesTests
{
    [Fact]
    public async Task ImportFromDevice_WithTwentyFivePrograms_FindsTheLastPastTheFirstPage()
    {
        SqliteDataBase.CreateSchema(CommonFolderHelper.DataBasePath);
        var settings = new StandInSettings();
        await using var standIn = await StandInDevice.StartAsync(settings);
        // Twenty-five programs are set on the device and the one to import is the last, so the
        // list has to be read past its first page.
        standIn.State.Set("program/programInfos", new JsonArray(Enumerable.Range(1, 25).Select(i => (JsonNode)new JsonObject
        {
            ["id"] = $"p{i}", ["identifier"] = $"standin-program-{i}", ["name"] = $"Program {i}", ["statusCode"] = 0, ["programType"] = 0,
        }).ToArray()));
        var playList = new PlayListData { Uuid = Guid.NewGuid().ToString(), Name = "import-25", Width = 1920, Height = 1080 };
        Assert.True(PlayListService.Instance.AddPlayList(playList));
        var task = new ProgramImportFromDeviceTask(StandIn.Device(settings), "standin-program-25", playList);
        var ended = new TaskCompletionSource<ProgramImportFromDeviceTask>();
        var manager = new ProgramImportFromDeviceTaskManager();
        // The handler is added before AddTask so the end state cannot be missed; a status above
        // RUNNING is taken as finished.
        manager.AddTaskEventHandler(task.TaskId, (_, t) => { if (t.Status > ProgramImportFromDeviceTaskStatus.RUNNING) ended.TrySetResult(t); });

        _ = manager.AddTask(task);

        Assert.Equal(ProgramImportFromDeviceTaskStatus.COMPLETE, (await ended.Task.WaitAsync(StandIn.Wait)).Status);
        // The stored play list takes the device program's identifier as its ProgramId.
        Assert.Equal("standin-program-25", PlayListService.Instance.GetPlayListDataByUuid(playList.Uuid).ProgramId);
    }

    [Fact]
    public void ExportWithNoDeviceSelected_WritesTheProgram()
    {
        var export = Directory.CreateTempSubdirectory("brireria-export-").FullName;
        try
        {
            var program = new PlayListData { Uuid = Guid.NewGuid().ToString(), Name = "no-device", Width = 1920, Height = 1080 };
            program.SceneItems.Add(new SceneData { Uuid = Guid.NewGuid(), RepeatCount = 1, Page = new PageData { Name = "page" } });

            Assert.True(PlayListExportBLL.ExportPlayList(program, null, export, false, null, CancellationToken.None));

            // The file is searched in all subfolders, since only its name is checked, not where
            // the export put it.
            Assert.Single(Directory.GetFiles(export, "playlist0.json", SearchOption.AllDirectories));
        }
        finally
        {
            Directory.Delete(export, true);
        }
    }
}
