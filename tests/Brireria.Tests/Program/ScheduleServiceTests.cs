/*
 * Checks schedules and their playlist relations as stored in SQLite: creation, updates, size
 * totals, copy-and-delete round trips, refusals when a program is missing, and the week grid's
 * layout of cron repeats. AddSchedule writes the row through ScheduleDataAccess, and AddProgram
 * stores a one-widget program through PlayListService. Relation builds a constraint whose name and
 * all-day flag follow its priority. All reads then go through the ScheduleListService and
 * Schedule2PlayListService singletons. Days calls the editor's private AnalysisCron by reflection
 * on an uninitialized view model.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using BLL.Program;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Schedule;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Entity;
using Brireria.UI.Schedule.Helper;
using Brireria.UI.Schedule.ViewModel;
using Config;
using Xunit;

namespace Brireria.Tests.Program;

/// <summary>
/// Schedules through ScheduleListService and Schedule2PlayListService over SQLite, in the DataDir
/// collection's one folder (the services' singletons keep the database path of their first use).
/// CreateDefaultScheduleData looks up its name in the resource strings (WPF): traced; a schedule
/// row is written through ScheduleDataAccess instead.
/// </summary>
[Collection(DataDirCollection.Name)]
public class ScheduleServiceTests
{
    private static ScheduleListService Schedules => ScheduleListService.Instance;

    private static Schedule2PlayListService Relations => Schedule2PlayListService.Instance;

    public ScheduleServiceTests()
    {
        // Runs before every test against the shared database, so it is also called when the schema
        // already exists.
        SqliteDataBase.CreateSchema(CommonFolderHelper.DataBasePath);
    }

    private static string AddSchedule()
    {
        // The name embeds the Uuid, so name-existence checks in one test cannot match another
        // test's schedule in the shared database.
        var uuid = Guid.NewGuid().ToString();
        new ScheduleDataAccess().Insert(new ScheduleEntity { Uuid = uuid, Name = "s-" + uuid, Width = 1920, Height = 1080 });
        return uuid;
    }

    private static PlayListData AddProgram(long fileSize)
    {
        var program = new PlayListData { Uuid = Guid.NewGuid().ToString(), Name = "p", Width = 1920, Height = 1080, ProgramType = ProgramType.Normal };
        var page = new SceneData { Uuid = Guid.NewGuid(), Page = new PageData() };
        // The widget's FileSize carries the given size. The test then compares totals through
        // GetOwnFileSize rather than assuming the raw number.
        page.Page.Widgets.Add(new WidgetData { Uuid = Guid.NewGuid(), Type = "VIDEO", OriginalDataSource = "v" + fileSize, FileSize = fileSize });
        program.SceneItems.Add(page);
        // Relations and size totals read the stored program, so the add must succeed.
        Assert.True(PlayListService.Instance.AddPlayList(program));
        return program;
    }

    /// <summary>
    /// For example, priority 1 gives name c1 with all-day off, and priority 3 gives c3 with all-day
    /// on.
    /// </summary>
    private static Schedule2Playlist Relation(string schedule, string playlist, int priority) => new()
    {
        Uuid = Guid.NewGuid().ToString(), ScheduleUuid = schedule, PlaylistUuid = playlist, ConstraintName = "c" + priority,
        ConstraintPriority = priority, ConstraintStartTime = "2024-05-01T08:00:00Z+08:00", ConstraintEndTime = "2024-05-01T09:59:59Z+08:00",
        ConstraintCron = "0 0 8 1 5 ? 2024", ConstraintIsCheckAllDay = priority > 1,
    };

    [Fact]
    public void Schedule_RelationsSizeCopyAndDelete_AreReadBackFromTheStore()
    {
        var uuid = AddSchedule();
        // True even though the row exists: a schedule with no relations counts as null here, as a
        // deleted one does further down.
        Assert.True(Schedules.CheckScheduleIsNull(uuid));
        var (a, b, c) = (AddProgram(1000), AddProgram(3000), AddProgram(500));
        var first = Relation(uuid, a.Uuid, 1);
        Assert.True(Relations.AddScheduleRelation(first));
        Assert.True(Relations.AddScheduleRelation(Relation(uuid, b.Uuid, 2)));
        Assert.True(Relations.AddScheduleRelation(Relation(uuid, c.Uuid, 3)));
        // Only the end time changes. The read-back below shows the new end time next to the
        // untouched cron and the all-day flag of priority 1.
        first.ConstraintEndTime = "2024-05-01T10:59:59Z+08:00";
        Assert.True(Relations.UpdateScheduleRelation(first));

        var schedule = Schedules.GetScheduleDataByUuid(uuid);
        Assert.False(Schedules.CheckScheduleIsNull(uuid));
        Assert.Equal((1920d, 1080d), (schedule.Width, schedule.Height));
        Assert.Equal(3, schedule.RelationList.Count);
        var stored = schedule.RelationList.Single(x => x.Uuid == first.Uuid);
        Assert.Equal(("2024-05-01T10:59:59Z+08:00", "0 0 8 1 5 ? 2024", false), (stored.ConstraintEndTime, stored.ConstraintCron, stored.ConstraintIsCheckAllDay));
        // The total is the sum of each program's own size, and the loaded model's FileSize holds
        // that same total.
        Assert.Equal(a.GetOwnFileSize(a) + b.GetOwnFileSize(b) + c.GetOwnFileSize(c), Schedules.GetScheduleTotalFileSize(uuid));
        Assert.Equal(Schedules.GetScheduleTotalFileSize(uuid), schedule.FileSize);

        // Both sides are sorted, so the order in which the playlists come back does not matter.
        Assert.True(Schedules.GetPlaylistByScheduleModel(schedule, null, out var playlists));
        Assert.Equal(new[] { a.Uuid, b.Uuid, c.Uuid }.Order(), playlists.Select(x => x.Uuid).Order());

        schedule.Name += "-renamed";
        Assert.True(Schedules.UpdateScheduleData(schedule));
        Assert.True(Schedules.CheckScheduleNameIsExists(schedule.Name));
        Assert.False(Schedules.CheckScheduleNameIsExists("s-" + uuid));

        var copy = Schedules.GetScheduleDataByUuid(uuid);
        copy.Name += "-copy";
        // CopyScheduleData sets a new Uuid on copy through ref, and that Uuid is then used to load
        // the copy.
        Assert.True(Schedules.CopyScheduleData(ref copy));
        var copied = Schedules.GetScheduleDataByUuid(copy.Uuid);
        Assert.Equal(schedule.Name + "-copy", copied.Name);
        Assert.Equal(schedule.RelationList.Select(x => x.ConstraintName).OrderBy(x => x), copied.RelationList.Select(x => x.ConstraintName).OrderBy(x => x));
        // The copy keeps the constraint names but gets new relation Uuids, so none is shared with
        // the source.
        Assert.Empty(copied.RelationList.Select(x => x.Uuid).Intersect(schedule.RelationList.Select(x => x.Uuid)));

        Assert.True(Relations.DeleteScheduleRelation(first.Uuid));
        Assert.Equal(2, Schedules.GetScheduleDataByUuid(uuid).RelationList.Count);
        Assert.True(Schedules.DeleteScheduleData(uuid));
        Assert.Null(Schedules.GetScheduleDataByUuid(uuid));
        Assert.True(Schedules.CheckScheduleIsNull(uuid));
        // Deleting a relation of the source and then the source itself leaves all three of the
        // copy's relations in place.
        Assert.Equal(3, Schedules.GetScheduleDataByUuid(copy.Uuid).RelationList.Count);
    }

    [Fact]
    public void PlaylistsOfASchedule_AreRefusedWhenAProgramIsGoneOrThereIsNone()
    {
        var uuid = AddSchedule();
        // With no relations the call returns false and sets the out list to null.
        Assert.False(Schedules.GetPlaylistByScheduleModel(Schedules.GetScheduleDataByUuid(uuid), null, out var none));
        Assert.Null(none);

        var program = AddProgram(10);
        Assert.True(Relations.AddScheduleRelation(Relation(uuid, program.Uuid, 1)));
        // The relation now names a deleted program, and the next call refuses it the same way.
        Assert.True(PlayListService.Instance.DeletePlayList(program.Uuid));

        Assert.False(Schedules.GetPlaylistByScheduleModel(Schedules.GetScheduleDataByUuid(uuid), null, out var missing));
        Assert.Null(missing);
    }

    /// <summary>
    /// The displayed week of the schedule editor (part 002), Sunday 2025-06-01 to Saturday 2025-06-07.
    /// </summary>
    private static readonly List<DateTime> Week = Enumerable.Range(0, 7).Select(i => new DateTime(2025, 6, 1).AddDays(i)).ToList();

    /// <summary>
    /// The editor's own week-layout rule (AnalysisCron). Its constructor builds WPF borders, so the
    /// view model is taken uninitialized, with the displayed week set.
    /// </summary>
    private static string Days(string cron, string start)
    {
        // The returned numbers are 1-based positions in Week, with Sunday as 1. A null result, for
        // a cron outside the week, is shown as "none".
        var editor = (ScheduleEditAreaViewModel)RuntimeHelpers.GetUninitializedObject(typeof(ScheduleEditAreaViewModel));
        editor.WeekDays = Week;
        // AnalysisCron is private, so it is invoked by reflection with the relation and the week.
        var days = (List<string>)typeof(ScheduleEditAreaViewModel).GetMethod("AnalysisCron", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(editor, [new Schedule2Playlist { ConstraintCron = cron, ConstraintStartTime = start }, Week]);
        return string.Join(",", days ?? ["none"]);
    }

    [Fact]
    public void WeekLayout_FromCronRepeats_TakesRangesDayNamesAndZeroPaddedDays()
    {
        var tuesday = DateTimeHelper.GetDateTime("2025-06-03", "12:00:00");
        // Traced: 1-5 gives Sunday to Thursday, and MON,WED land on positions 2 and 4. The
        // day-of-month list 05,6 gives June 5 and 6, Thursday and Friday, at positions 5 and 6.
        // The one-off June 3 gives 3, and June 10 falls after Saturday June 7, so none.
        Assert.Equal("1,2,3,4,5", Days("0 0 8 ? * 1-5 *", tuesday));
        Assert.Equal("2,4", Days("0 0 8 ? * MON,WED *", tuesday));
        Assert.Equal("2,3,4,5,6", Days("0 0 8 ? * 2-6 *", tuesday));
        Assert.Equal("1,7", Days("0 0 8 ? * 1,7 *", tuesday));
        Assert.Equal("5,6", Days("0 0 8 05,6 * ? *", tuesday));
        Assert.Equal("1,2,3,4,5,6,7", Days("0 0 8 * * * *", tuesday));
        Assert.Equal("3", Days("0 0 12 3 6 ? 2025", tuesday));
        Assert.Equal("none", Days("0 0 12 10 6 ? 2025", DateTimeHelper.GetDateTime("2025-06-10", "12:00:00")));
    }

    [Fact]
    public void EntryMovedOnTheWeekGrid_IsSavedThroughTheRelationService_AndDrawnAtItsNewTime()
    {
        var uuid = AddSchedule();
        var entry = Relation(uuid, AddProgram(10).Uuid, 1);
        // A program dropped on Tuesday's header covers the day, with a one-off cron.
        (entry.ConstraintCron, entry.ConstraintStartTime, entry.ConstraintEndTime) =
            ("0 0 0 3 6 ? 2025", DateTimeHelper.GetDateTime("2025-06-03", "00:00:00"), DateTimeHelper.GetDateTime("2025-06-03", "23:59:59"));
        Assert.True(Relations.AddScheduleRelation(entry));

        (entry.ConstraintStartTime, entry.ConstraintEndTime, entry.ConstraintPriority) =
            (DateTimeHelper.GetDateTime("2025-06-03", "09:30:00"), DateTimeHelper.GetDateTime("2025-06-03", "11:00:00"), 0);
        // The move changes only the times and the priority, while the one-off cron stays on June
        // 3.
        Assert.True(Relations.UpdateScheduleRelation(entry));

        // Exactly one relation is stored, so the update replaced the added row instead of adding a
        // second one.
        var stored = Assert.Single(Schedules.GetScheduleDataByUuid(uuid).RelationList);
        // ConvertDateTime turns the stored strings back into DateTime values so they can be
        // compared.
        Assert.Equal((new DateTime(2025, 6, 3, 9, 30, 0), new DateTime(2025, 6, 3, 11, 0, 0), 0),
            (RepeatModeExpand.ConvertDateTime(stored.ConstraintStartTime), RepeatModeExpand.ConvertDateTime(stored.ConstraintEndTime), stored.ConstraintPriority));
    }
}
