/*
 * Seeds playlist rows straight through PlaylistDataAccess, so the size, import-task and JT-id
 * columns stay unset and only PlaylistJson carries the values. It then runs the three backfill
 * services and reads the rows back. It checks what each service fills in for a full row and an
 * empty JSON object, and that a batch of unreadable rows does not stop the valid row after it.
 */
using BLL.Program;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Entity;
using Config;
using Newtonsoft.Json;
using Xunit;

namespace Brireria.Tests.Program;

/// <summary>
/// The three start-up backfills over rows whose columns are still pending. The done flag goes
/// through SharePreference.SetValue, whose file write runs through TaskAsyncHelper.RunAsync (WPF):
/// here the in-memory flag is set and the write is traced, so Run's own result is not checked.
/// </summary>
[Collection(DataDirCollection.Name)]
public class PlaylistBackfillTests
{
    public PlaylistBackfillTests()
    {
        SqliteDataBase.CreateSchema(CommonFolderHelper.DataBasePath);
    }

    [Fact]
    public void Backfill_FillsPendingSizeImportTaskAndJtIdColumnsFromPlaylistJson_AndRecordsItIsDone()
    {
        var program = new JtPlayListData { Name = "imported", JTProgramId = 7, ImportBySn = "SN-1", ImportTaskStatus = 2, ImportTaskFailCode = 5 };
        var page = new SceneData { Uuid = Guid.NewGuid(), Page = new PageData() };
        page.Page.Widgets.Add(new WidgetData { Uuid = Guid.NewGuid(), Type = "VIDEO", OriginalDataSource = "v.mp4", FileSize = 2000 });
        program.SceneItems.Add(page);
        var access = new PlaylistDataAccess();
        var (full, empty) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        // Inserted below PlayListService, so only the JSON holds the size inputs, SN, status, fail
        // code and JT id.
        access.Insert(new PlaylistEntity { Uuid = full, ProgramType = ProgramType.Normal, PlaylistJson = JsonConvert.SerializeObject(program) });
        access.Insert(new PlaylistEntity { Uuid = empty, ProgramType = ProgramType.Normal, PlaylistJson = "{}" });
        var services = (PlaylistFileSizeBackfillService.Instance, PlaylistImportTaskBackfillService.Instance, PlaylistJtProgramIdBackfillService.Instance);
        Assert.True(services.Item1.NeedBackfill() && services.Item2.NeedBackfill() && services.Item3.NeedBackfill());

        services.Item1.Run();
        services.Item2.Run();
        services.Item3.Run();

        var row = access.SelectByPrimaryKey(full);
        // Size traced: 5120 base, plus 2000 declared by the one video, plus 1024 for that widget.
        Assert.Equal((5120L + 2000 + 1024, "SN-1", 2, 5, 7), (row.OwnFileSize.Value, row.ImportBySn, row.ImportTaskStatus, row.ImportTaskFailCode, row.JTProgramId));
        var bare = access.SelectByPrimaryKey(empty);
        // An empty JSON object yields the defaults: base size only, an empty SN, zero status and
        // code, and a JT id of 1.
        Assert.Equal((5120L, "", 0, 0, 1), (bare.OwnFileSize.Value, bare.ImportBySn, bare.ImportTaskStatus, bare.ImportTaskFailCode, bare.JTProgramId));
        Assert.False(services.Item1.NeedBackfill() || services.Item2.NeedBackfill() || services.Item3.NeedBackfill());
        // With the done flag set in memory, none of the services asks to start again.
        Assert.False(services.Item1.ShouldStartBackfillWithoutDbCount());
        Assert.False(services.Item2.ShouldStartBackfillWithoutDbCount());
        Assert.False(services.Item3.ShouldStartBackfillWithoutDbCount());
    }

    [Fact]
    public void Backfill_RowsThatCannotBeRead_DoNotHoldBackTheRowsBehindThem()
    {
        var access = new PlaylistDataAccess();
        // A full batch of rows that fail to parse sits ahead of the valid one.
        for (var i = 0; i < PlaylistFileSizeBackfillService.BatchSize; i++)
        {
            access.Insert(new PlaylistEntity { Uuid = Guid.NewGuid().ToString(), ProgramType = ProgramType.Normal, PlaylistJson = "not json" });
        }
        var valid = Guid.NewGuid().ToString();
        access.Insert(new PlaylistEntity { Uuid = valid, ProgramType = ProgramType.Normal, PlaylistJson = JsonConvert.SerializeObject(new JtPlayListData { JTProgramId = 9, ImportBySn = "SN-2" }) });

        PlaylistFileSizeBackfillService.Instance.Run();
        PlaylistImportTaskBackfillService.Instance.Run();
        PlaylistJtProgramIdBackfillService.Instance.Run();

        var row = access.SelectByPrimaryKey(valid);
        // The unreadable rows are removed from the shared database once the valid row has been
        // read, so they stay out of later tests.
        access.Delete(x => x.PlaylistJson == "not json");
        // The valid row has no pages, so its size is the 5120 base, and its SN and JT id come from
        // its JSON.
        Assert.Equal((5120L, "SN-2", 9), (row.OwnFileSize.Value, row.ImportBySn, row.JTProgramId));
    }
}
