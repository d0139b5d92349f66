/*
 * Tests the program tables through their data-access classes against a SQLite database in a
 * temporary folder. They cover the metadata list query, the per-column backfill counts, fetches
 * and guarded updates, how import columns merge with values in memory, schedule size sums, the MD5
 * cache check in the MediaStore table, and a full save and read of a program through
 * PlayListManager. Each test builds its own rows with Row or explicit entities and reads them
 * back. The folder is disposed after each test.
 */
using System.IO;
using Brireria.Base.DB.DAL.DBModels;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.DbAccess.Media;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Entity;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Xunit;

namespace Brireria.Tests.Program;

/// <summary>
/// Program data in SQLite: a temp-folder database created from the shipped schema.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class ProgramDataTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets an empty data folder.
    /// </summary>
    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Leaves size, duration, JT id and import columns unset, so a row built here is pending for
    /// every backfill. PlaylistJson holds only the name, which the backfill fetch returns
    /// unchanged.
    /// </summary>
    private static PlaylistEntity Row(string uuid, ProgramType type = ProgramType.PLAYLIST, DateTime? updated = null) => new()
    {
        Uuid = uuid,
        Name = uuid,
        ProgramType = type,
        PlaylistJson = "{\"name\":\"" + uuid + "\"}",
        UpdateTime = updated ?? DateTime.Now,
    };

    /// <summary>
    /// The JT row is the newest but is left out by the type filter. "new" (+2 h) comes before "old"
    /// (+0 h) because the list is sorted newest first.
    /// </summary>
    [Fact]
    public void QueryPlayListMetaList_ListsOneTypeNewestFirst_WithPendingSizeReadAsMinusOne()
    {
        var access = new PlaylistDataAccess();
        var day = new DateTime(2024, 5, 1, 8, 0, 0);
        access.Insert(Row("old", updated: day));
        var filled = Row("new", updated: day.AddHours(2));
        filled.OwnFileSize = 4096;
        filled.TotalDuration = 15000;
        access.Insert(filled);
        access.Insert(Row("jt", ProgramType.JT, day.AddHours(3)));

        var list = access.QueryPlayListMetaList(ProgramType.PLAYLIST);

        Assert.Equal(new[] { "new", "old" }, list.Select(x => x.Uuid));
        Assert.Equal(4096, list[0].OwnFileSizeFromDb);
        Assert.Equal(15000, list[0].TotalDuration);
        // Unset size and duration columns come back as -1, not 0.
        Assert.Equal(-1, list[1].OwnFileSizeFromDb);
        Assert.Equal(-1, list[1].TotalDurationFromDb);
        Assert.Equal(day, list[1].DesktopUpdatetime);
        Assert.Equal(ProgramType.PLAYLIST, list[1].ProgramType);
    }

    /// <summary>
    /// Each column follows the same cycle of count, fetch, update, then update again. The second
    /// update returns 0 because only rows still pending are updated, so the first value stays.
    /// </summary>
    [Fact]
    public void Backfill_CountsFetchesAndUpdatesOnlyPendingRows_ForEachColumn()
    {
        var access = new PlaylistDataAccess();
        access.Insert(Row("pending"));
        // "done" has every backfill column set, so it is never pending.
        access.Insert(new PlaylistEntity
        {
            Uuid = "done", ProgramType = ProgramType.PLAYLIST, TotalDuration = 1000, JTProgramId = 3, OwnFileSize = 10,
            ImportTaskStatus = 0, ImportTaskFailCode = 0,
        });
        access.Insert(new PlaylistEntity { Uuid = "jt", ProgramType = ProgramType.JT, TotalDuration = 1, OwnFileSize = 1, ImportTaskStatus = 0 });

        // Only "pending" counts: "done" and "jt" both have a duration.
        Assert.Equal(1, access.CountPendingTotalDurationBackfill());
        var row = Assert.Single(access.FetchPendingTotalDurationBatch(10));
        Assert.Equal(("pending", ProgramType.PLAYLIST, "{\"name\":\"pending\"}"), (row.Uuid, row.ProgramType, row.PlaylistJson));
        Assert.Equal(1, access.UpdateTotalDuration("pending", 5000));
        Assert.Equal(0, access.UpdateTotalDuration("pending", 7000));
        // 0 rows: "done" already has a duration.
        Assert.Equal(0, access.UpdateTotalDuration("done", 7000));
        Assert.Equal(0, access.CountPendingTotalDurationBackfill());

        // Only PLAYLIST rows count for the JT program id; the JT row with -1 is not pending here.
        Assert.Equal(1, access.CountPendingJtProgramIdBackfill());
        Assert.Equal("pending", Assert.Single(access.FetchPendingJtProgramIdBatch(10)).Uuid);
        Assert.Equal(1, access.UpdateJtProgramId("pending", 1));
        Assert.Equal(0, access.UpdateJtProgramId("pending", 2));
        Assert.Equal(0, access.CountPendingJtProgramIdBackfill());

        // "jt" has OwnFileSize 1 and "done" has 10, so only "pending" is left.
        Assert.Equal(1, access.CountPendingOwnFileSizeBackfill());
        Assert.Equal("pending", Assert.Single(access.FetchPendingOwnFileSizeBatch(10)).Uuid);
        Assert.Equal(1, access.UpdateOwnFileSize("pending", 2048));
        Assert.Equal(0, access.UpdateOwnFileSize("pending", 9999));

        Assert.Equal(1, access.CountPendingImportTaskBackfill());
        Assert.Equal("pending", Assert.Single(access.FetchPendingImportTaskBatch(10)).Uuid);
        // Arguments are sn, status and fail code, written together. The second call with other
        // values changes nothing.
        Assert.Equal(1, access.UpdateImportTaskColumns("pending", "SN1", 2, 7));
        Assert.Equal(0, access.UpdateImportTaskColumns("pending", "SN2", 3, 8));
        Assert.Equal(0, access.CountPendingImportTaskBackfill());

        // Every column holds the value from its first update: 5000, not 7000, and 2048, not 9999.
        var stored = access.SelectByPrimaryKey("pending");
        Assert.Equal((5000L, 1, 2048L, "SN1", 2, 7),
            (stored.TotalDuration, stored.JTProgramId, stored.OwnFileSize.Value, stored.ImportBySn, stored.ImportTaskStatus, stored.ImportTaskFailCode));
    }

    /// <summary>
    /// ApplyImportTaskColumnsFromDatabase fills only the fields still unset in memory. Fields
    /// already set keep their values.
    /// </summary>
    [Fact]
    public void ImportTaskColumnsFromDatabase_FillTheFallbacks_AndTheValuesInMemoryWin()
    {
        var program = new PlayListData { ImportBySn = "SN-memory", ImportTaskStatus = 3 };
        program.ApplyImportTaskColumnsFromDatabase("SN-db", 2, 5);
        Assert.Equal(("SN-memory", 3), (program.ImportBySn, program.ImportTaskStatus));

        var bare = new PlayListData();
        bare.ApplyImportTaskColumnsFromDatabase("SN-db", 2, 5);
        // With nothing set in memory, all three values come from the database.
        Assert.Equal(("SN-db", 2, 5), (bare.ImportBySn, bare.ImportTaskStatus, bare.ImportTaskFailCode));
    }

    /// <summary>
    /// s1 links a (100), b (250) and c (null size). The sum skips null: 100 + 250 = 350. s2's link
    /// to a does not count toward s1.
    /// </summary>
    [Fact]
    public void QueryScheduleFileSizeSum_AddsLinkedPlaylistSizes_AndIsZeroForEmptySchedule()
    {
        var playlists = new PlaylistDataAccess();
        foreach (var (uuid, size) in new[] { ("a", (long?)100), ("b", 250), ("c", null) })
        {
            var row = Row(uuid);
            row.OwnFileSize = size;
            playlists.Insert(row);
        }
        var relations = new Schedule2PlaylistDataAccess();
        foreach (var (schedule, playlist) in new[] { ("s1", "a"), ("s1", "b"), ("s1", "c"), ("s2", "a") })
        {
            relations.Insert(new Schedule2PlaylistEntity { Uuid = schedule + playlist, ScheduleUuid = schedule, PlaylistUuid = playlist });
        }

        Assert.Equal(350, relations.QueryScheduleFileSizeSum("s1"));
        // A schedule with no links sums to 0, not null.
        Assert.Equal(0, relations.QueryScheduleFileSizeSum("none"));
        // The relation query still returns c, even though its size is null.
        Assert.Equal(new[] { "a", "b", "c" },
            new Schedule2PlaylistManager().QueryScheduleRelationsByScheduleUuid("s1").Select(x => x.PlaylistUuid).OrderBy(x => x));
    }

    /// <summary>
    /// A stored MD5 is returned only while both the stored size and write time match the file on
    /// disk.
    /// </summary>
    [Fact]
    public void MediaStoreMd5_HitsOnSameSizeAndWriteTime_MissesOtherwise()
    {
        string file = Path.Combine(_folder.Path, "clip.mp4");
        File.WriteAllBytes(file, new byte[300]);
        var info = new FileInfo(file);
        var store = new MediaStoreDataAccess();
        var record = new MediaStoreEntity { Uuid = "m1", FilePath = file, Md5 = "md5-1", FileSize = 300, LastWriteTime = info.LastWriteTime };
        Assert.True(store.AddOrUpdate(record));

        Assert.Equal("md5-1", store.TryGetMd5ByFilePath(file));

        // Stored time 10 s earlier than the file's: miss.
        record.LastWriteTime = info.LastWriteTime.AddSeconds(-10);
        Assert.True(store.AddOrUpdate(record));
        Assert.Null(store.TryGetMd5ByFilePath(file));

        record.LastWriteTime = info.LastWriteTime;
        // Stored size 301 against a 300-byte file: miss.
        record.FileSize = 301;
        store.AddOrUpdate(record);
        Assert.Null(store.TryGetMd5ByFilePath(file));
        // A path with no record gives null.
        Assert.Null(store.TryGetMd5ByFilePath(Path.Combine(_folder.Path, "missing.mp4")));
    }

    /// <summary>
    /// One zone lies east of UTC and one west, so shifting DateTime.MinValue or MaxValue between
    /// local time and UTC would go out of range in one direction or the other. Records with these
    /// times still hit while the size matches.
    /// </summary>
    [Theory]
    [InlineData("Asia/Shanghai")]
    [InlineData("America/New_York")]
    public void MediaStoreMd5_RecordWithMinOrMaxTime_IsDecidedBySizeAlone_InZonesAwayFromUtc(string zone)
    {
        string oldZone = Environment.GetEnvironmentVariable("TZ");
        // ClearCachedData makes TimeZoneInfo.Local pick up the new TZ value. The finally block
        // restores the old zone so other tests are not affected.
        Environment.SetEnvironmentVariable("TZ", zone);
        TimeZoneInfo.ClearCachedData();
        try
        {
            string file = Path.Combine(_folder.Path, "image.png");
            File.WriteAllBytes(file, new byte[50]);
            var store = new MediaStoreDataAccess();
            var record = new MediaStoreEntity { Uuid = "m", FilePath = file, Md5 = "md5-min", FileSize = 50, LastWriteTime = DateTime.MinValue };
            store.AddOrUpdate(record);
            Assert.Equal("md5-min", store.TryGetMd5ByFilePath(file));

            record.Md5 = "md5-max";
            record.LastWriteTime = DateTime.MaxValue;
            store.AddOrUpdate(record);
            Assert.Equal("md5-max", store.TryGetMd5ByFilePath(file));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", oldZone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    /// <summary>
    /// A whole program is saved into PlaylistJson and read back, then renamed, joined by a JT
    /// program, and deleted.
    /// </summary>
    [Fact]
    public void PlayListManager_SavesAndReadsBackWholeProgram_ThroughPlaylistJson()
    {
        var manager = new PlayListManager();
        var widget = new WidgetData
        {
            Uuid = Guid.NewGuid(), Name = "text", Type = nameof(MediaTypeEnum.RICH_TEXT), Duration = 8000, RepeatCount = 1,
            Metadata = new RichTextInfo { Content = { DisplayStyle = { Type = SwitchingType.PAGE_SWITCH, PageSwitchAttributes = new PageSwitchAttributes { RemainDuration = 3000 } } } },
        };
        var page = new PageData { Name = "page 1" };
        page.WidgetContainers.Add(new WidgetContainerData { Uuid = Guid.NewGuid(), Contents = new Contents { Widgets = { widget } } });
        var program = new PlayListData { Uuid = Guid.NewGuid().ToString(), Name = "program", Width = 1920, Height = 1080, ProgramType = ProgramType.Normal };
        program.SceneItems.Add(new SceneData { Uuid = Guid.NewGuid(), Page = page, RepeatCount = 2 });

        Assert.True(manager.AddPlayList(program));
        var read = manager.QueryPlayList(program.Uuid);

        // A program saved as Normal is read back with type PLAYLIST.
        Assert.Equal(("program", 1920d, 1080d, ProgramType.PLAYLIST), (read.Name, read.Width, read.Height, read.ProgramType));
        var readWidget = Assert.Single(Assert.Single(read.SceneItems).Page.WidgetContainers).Contents.Widgets.Single();
        Assert.Equal((widget.Uuid, "RICH_TEXT", 8000L), (readWidget.Uuid, readWidget.Type, readWidget.Duration));
        Assert.Equal(3000, readWidget.GetMetadata<RichTextInfo>().Content.DisplayStyle.PageSwitchAttributes.RemainDuration);
        // TotalDuration = 8000 ms widget × scene RepeatCount 2 = 16000; the widget's own
        // RepeatCount is 1.
        Assert.Equal(16000, manager.QueryPlayListMetaList(ProgramType.PLAYLIST).Single().TotalDuration);

        read.Name = "renamed";
        Assert.True(manager.ModifyPlayList(read));
        Assert.Equal("renamed", manager.QueryPlayListsByProgramType(ProgramType.PLAYLIST).Single().Name);

        var jt = new JtPlayListData { Uuid = "jt-1", Name = "jt", JTProgramId = 5, ProgramType = ProgramType.JT };
        Assert.True(manager.AddPlayList(jt));
        // A JT program is read back as JtPlayListData with its JTProgramId, so the subtype
        // survives the save.
        Assert.Equal(5, Assert.IsType<JtPlayListData>(manager.QueryPlayList("jt-1")).JTProgramId);
        // QueryPlayLists returns both types: the renamed program and the JT program.
        Assert.Equal(2, manager.QueryPlayLists().Count);

        Assert.True(manager.DeletePlayList(program.Uuid));
        Assert.Null(manager.QueryPlayList(program.Uuid));
    }
}
