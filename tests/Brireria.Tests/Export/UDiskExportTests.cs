/*
 * Exercises schedule and program export to a USB-style folder and the import back into the SQLite
 * store. The tests check the files on disk, the base64 command file, progress reports and
 * cancellation. Each test gets its own temp folder from the field initializer, which Dispose
 * deletes with everything in it. The constructor creates the schema at the shared database path
 * before any helper runs. The helpers write one picture page per program from generated bytes,
 * store the program with PlayListService, tie it to a new schedule through
 * Schedule2PlayListService, and reload the schedule so its RelationList comes from storage.
 * Round-trip tests feed the written folder to the import BLLs along with the schedule and program
 * names that exist at that moment.
 */
using System.IO;
using BLL.Program;
using brireria.Core.Device.Model.Device;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Bll.Schedule;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Entity;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.USBProgram;
using Brireria.Tests.Program;
using Config;
using Xunit;

namespace Brireria.Tests.Export;

/// <summary>
/// Export of a schedule to a USB folder, through ScheduleExportBLL over SQLite, the protocol
/// conversion and the over-spec engine stand-in. The services keep the database path of their
/// first use, so these run in the DataDir collection's one folder. Failure texts come from the
/// resource strings (WPF), so the failure and cancel paths of ExportSchedule are traced; cancel is
/// tested where the copy stops. The schedule list's (part 002) export and import are tested here at
/// their WPF-free point, the BLLs that its view model runs in the background.
/// </summary>
[Collection(DataDirCollection.Name)]
public sealed class UDiskExportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets a fresh directory. All
    /// pictures, videos and export targets live under it, so Dispose can remove them together.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("brireria-export-").FullName;

    public UDiskExportTests()
    {
        // Runs before every test so that the service and data-access calls below find their tables
        // at CommonFolderHelper.DataBasePath.
        SqliteDataBase.CreateSchema(CommonFolderHelper.DataBasePath);
    }

    /// <summary>
    /// The recursive delete takes the pictures, the generated video and the whole usb export tree
    /// along with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// MaxWidth 3840 is below the 7680 width of the video that ScheduleWithOneProgram adds. The
    /// export test then expects exactly one extra media file whose name contains 2160x3840.
    /// </summary>
    private static readonly DeviceModel Device = new()
    {
        Sn = "SN1",
        MaxWidth = 3840,
        SFConfig = new SupportedFunctionConfig { ConfigInfo = new FunctionConfigInfo { PlayManager = new PlayManagerConfig() } },
    };

    /// <summary>
    /// A program (not yet stored) with one picture page.
    /// </summary>
    private PlayListData PictureProgram(string name, out string picture)
    {
        // The 300 bytes are shifted by the name's length, so names of different length give
        // pictures with different MD5s. For "show" the bytes run 4, 5, 6 and so on. Two names of
        // equal length, such as two "news-" names, give identical bytes and therefore the same
        // media file name.
        picture = Path.Combine(_folder, name + ".png");
        File.WriteAllBytes(picture, Enumerable.Range(0, 300).Select(i => (byte)(i + name.Length)).ToArray());
        // DataSource is the file's MD5 plus ".png", the name the export tests look for under
        // media. OriginalDataSource is the local file whose bytes they compare with the copy.
        var image = new WidgetData
        {
            Uuid = Guid.NewGuid(), Name = "image", Type = nameof(MediaTypeEnum.PICTURE), OriginalDataSource = picture,
            DataSource = FileManager.GetMD5WithFilePath(picture) + ".png", Duration = 5000, RepeatCount = 1,
        };
        var page = new SceneData { Uuid = Guid.NewGuid(), RepeatCount = 1, Page = new PageData { Name = "page" } };
        // Contents = { Widgets = { image } } has no new, so it adds to the Contents and Widgets
        // objects the constructors already built. Those members must be non-null for this to work.
        page.Page.WidgetContainers.Add(new WidgetContainerData { Uuid = Guid.NewGuid(), Name = "w", Contents = { Widgets = { image } } });
        // Not stored yet: the caller either adds it through PlayListService or first extends it,
        // as ScheduleWithOneProgram does with a video page.
        var program = new PlayListData { Uuid = Guid.NewGuid().ToString(), Name = name, Width = 1920, Height = 1080, ProgramType = ProgramType.Normal };
        program.SceneItems.Add(page);
        return program;
    }

    /// <summary>
    /// A schedule with one program: a picture page and a page with a video over the device's spec.
    /// </summary>
    private ScheduleData ScheduleWithOneProgram(out string picture)
    {
        var program = PictureProgram("show", out picture);
        // MediaFiles.Mp4 is given 7680 by 4320, above Device's MaxWidth of 3840. This is the page
        // the helper's summary calls over the device's spec.
        var bigVideo = MediaFiles.Mp4(_folder, "big.mp4", 7680, 4320);
        var video = new WidgetData
        {
            Uuid = Guid.NewGuid(), Name = "video", Type = nameof(MediaTypeEnum.VIDEO), OriginalDataSource = bigVideo,
            DataSource = FileManager.GetMD5WithFilePath(bigVideo) + ".mp4", RepeatCount = 1,
        };
        var videoPage = new SceneData { Uuid = Guid.NewGuid(), RepeatCount = 1, Page = new PageData { Name = "video" } };
        videoPage.Page.WidgetContainers.Add(new WidgetContainerData { Uuid = Guid.NewGuid(), Name = "v", Contents = { Widgets = { video } } });
        program.SceneItems.Add(videoPage);
        // The program has to be stored before the relation below refers to its Uuid. The assert
        // ends the test here if the insert fails.
        Assert.True(PlayListService.Instance.AddPlayList(program));

        var uuid = Guid.NewGuid().ToString();
        // The first eight characters of a fresh Guid keep schedule names distinct across tests
        // that share the database. The entity is inserted through ScheduleDataAccess directly.
        var name = "week-" + uuid[..8];
        new ScheduleDataAccess().Insert(new ScheduleEntity { Uuid = uuid, Name = name, Width = 1920, Height = 1080 });
        Assert.True(Schedule2PlayListService.Instance.AddScheduleRelation(new Schedule2Playlist
        {
            Uuid = Guid.NewGuid().ToString(), ScheduleUuid = uuid, PlaylistUuid = program.Uuid, ConstraintName = "show", ConstraintPriority = 1,
            ConstraintStartTime = "2025-06-02T08:00:00Z+08:00", ConstraintEndTime = "2025-06-02T09:59:59Z+08:00", ConstraintCron = "0 0 8 ? * 2",
        }));
        // Reloading through ScheduleListService returns the schedule with its RelationList as read
        // from storage, which later tests index.
        return ScheduleListService.Instance.GetScheduleDataByUuid(uuid);
    }

    [Fact]
    public void ExportSchedule_InPlayMode_WritesProtocolFilesMediaAndCommandFile_WithProgressToTheEnd()
    {
        var schedule = ScheduleWithOneProgram(out var picture);
        var export = Path.Combine(_folder, "usb");
        var progress = new List<(ProgressStatus Status, int Value)>();
        var failures = new List<ExportErrorCode>();

        // The true argument is the mode the test name calls play mode. Even so, the command entry
        // below is expected with IsPlay false and IsImport true. The progress callback keeps
        // status and value and ignores its third argument.
        bool ok = ScheduleExportBLL.ExportSchedule(schedule, Device, export, true,
            (status, value, _) => progress.Add((status, value)), CancellationToken.None, onFailure: failures.Add);

        Assert.True(ok);
        Assert.Empty(failures);
        var programFolder = Path.Combine(export, "program", schedule.Name);
        // Ordinal ordering gives a fixed order to compare against. The schedule's single
        // constraint file is numbered 0 here, whereas the one-program conversion in ConvertTests
        // expects schedule_constraint.json without a number.
        Assert.Equal(new[] { "playSolutionRelation.json", "play_solution.json", "playlist0.json", "schedule_constraint0.json" },
            Directory.GetFiles(programFolder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        var media = Path.Combine(export, "media", FileManager.GetMD5WithFilePath(picture) + ".png");
        // The picture must land under media by its MD5 name with byte-for-byte the same content.
        Assert.Equal(File.ReadAllBytes(picture), File.ReadAllBytes(media));
        Assert.Single(Directory.GetFiles(Path.Combine(export, "media"), "*-2160x3840-*"));
        // One file carries the 2160x3840 size and the picture is the other, so nothing else may
        // appear in media, including the original video under its own MD5 name.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(export, "media")).Length);
        // Transcoding has a bar of its own; protocol and copy then run 5 to 95, and finish is 100.
        Assert.Equal((ProgressStatus.Transcoding, 100), progress.Last(p => p.Status == ProgressStatus.Transcoding));
        // Everything from the first report that is not Transcoding must start at
        // ProtocolProcessing 5 and end at Finish 100. Comparing with the sorted sequence checks
        // that values never decrease while still allowing repeats.
        var rest = progress.SkipWhile(p => p.Status == ProgressStatus.Transcoding).ToList();
        Assert.Equal((ProgressStatus.ProtocolProcessing, 5), rest[0]);
        Assert.Equal((ProgressStatus.Finish, 100), rest[^1]);
        Assert.Equal(rest.Select(p => p.Value).Order(), rest.Select(p => p.Value));

        // command.json is read back through FileManager's base64 reader and deserialized into
        // USBProgramJsonModel.
        var command = FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(Path.Combine(export, "command.json"));
        var entry = Assert.Single(command.ProgramInfos);
        // Name and Url are both the schedule name. A schedule entry carries version 2.0, where the
        // playlist export test expects 1.0.
        Assert.Equal((schedule.Name, schedule.Name, "2.0", false, true), (entry.Name, entry.Url, entry.Version, entry.IsPlay, entry.IsImport));
        Assert.Equal(schedule.FileSize, entry.Size);
        // Identifier is the MD5 of the written playSolutionRelation.json, so any change to that
        // file's content changes the identifier.
        Assert.Equal(FileManager.GetMD5WithFilePath(Path.Combine(programFolder, "playSolutionRelation.json")), entry.Identifier);
    }

    [Fact]
    public void ExportPlayList_ToAFolder_PutsProtocolAndThumbnailInItsProgramFolderAndMediaBeside_AndAddsItsCommandEntry()
    {
        var schedule = ScheduleWithOneProgram(out var picture);
        // Reloads the program the schedule helper stored, so it has both the picture page and the
        // over-size video page.
        var program = PlayListService.Instance.GetPlayListDataByUuid(schedule.RelationList[0].PlaylistUuid);
        var export = Path.Combine(_folder, "usb");
        // Seeds command.json with an entry named "earlier" so the test can check that the export
        // keeps existing entries.
        CommandJsonMergeHelper.UpsertProgramInfo(Path.Combine(export, "command.json"), new ProgramInfo { Name = "earlier" });
        var progress = new List<(ProgressStatus Status, int Value)>();

        Assert.True(PlayListExportBLL.ExportPlayList(program, Device, export, false, (status, value, _) => progress.Add((status, value)), CancellationToken.None));

        var programFolder = Path.Combine(export, "program", program.Name);
        Assert.True(File.Exists(Path.Combine(programFolder, "playlist0.json")));
        var command = FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(Path.Combine(export, "command.json"));
        // The exported program's entry comes after the seeded one and does not replace it.
        Assert.Equal(new[] { "earlier", program.Name }, command.ProgramInfos.Select(p => p.Name));
        var entry = command.ProgramInfos[1];
        Assert.Equal(("1.0", false, true), (entry.Version, entry.IsPlay, entry.IsImport));
        // ThumbnailName is resolved inside the program's own folder, while media sits beside
        // program at the export root.
        Assert.True(File.Exists(Path.Combine(programFolder, entry.ThumbnailName)));
        Assert.True(File.Exists(Path.Combine(export, "media", FileManager.GetMD5WithFilePath(picture) + ".png")));
        Assert.Equal((ProgressStatus.Finish, 100), progress.Last());
    }

    [Fact]
    public void SetUDiskPlayCommandFile_WithPlayModeOnOrOff_SetsTheFlagsOfEveryEntry_AndAddsTheDevicePassword()
    {
        var path = Path.Combine(_folder, "command.json");
        // The command file does not exist yet in the fresh folder, and the call must return false.
        Assert.False(ScheduleExportBLL.SetUDiskPlayCommandFile(path, true, true, "pwd"));
        Assert.True(CommandJsonMergeHelper.UpsertProgramInfo(path, new ProgramInfo { Name = "a", IsImport = true }));
        Assert.True(CommandJsonMergeHelper.UpsertProgramInfo(path, new ProgramInfo { Name = "b", IsImport = true }));

        // With both flags true, every entry ends with IsPlay, IsImport and IsOverride all true. A
        // single admin user with the given password is added.
        Assert.True(ScheduleExportBLL.SetUDiskPlayCommandFile(path, true, true, "pwd"));
        var on = FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(path);
        Assert.All(on.ProgramInfos, p => Assert.Equal((true, true, true), (p.IsPlay, p.IsImport, p.IsOverride)));
        var user = Assert.Single(on.AuthenticUserInfos);
        Assert.Equal(("admin", "pwd"), (user.UserName, user.PassWord));

        // Turning play mode off with a null password keeps the entries in order and the admin user
        // from the earlier call, neither removed nor duplicated. IsPlay stays true while IsImport
        // and IsOverride drop to false.
        Assert.True(ScheduleExportBLL.SetUDiskPlayCommandFile(path, false, true, null));
        var off = FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(path);
        Assert.Equal(new[] { "a", "b" }, off.ProgramInfos.Select(p => p.Name));
        Assert.All(off.ProgramInfos, p => Assert.Equal((true, false, false), (p.IsPlay, p.IsImport, p.IsOverride)));
        Assert.Single(off.AuthenticUserInfos);
    }

    [Fact]
    public void CopyMedia_CancelledPartWay_StopsAndLeavesNoPartialFile()
    {
        var source = Path.Combine(_folder, "big.mp4");
        // A little over 3 MiB, large enough that the test expects a first progress report before
        // the copy is done.
        File.WriteAllBytes(source, new byte[3 * 1024 * 1024 + 10]);
        var dest = Path.Combine(_folder, "usb", "media", "big.mp4");
        using var cts = new CancellationTokenSource();
        var reported = new List<double>();

        // The callback cancels on its first report. The copy is then expected to stop, return
        // Canceled and leave no destination file.
        var result = ImportExportShared.CopyFileToDesPath(source, dest, p => { reported.Add(p); cts.Cancel(); }, cts.Token);

        Assert.Equal(ResultStatus.Canceled, result);
        Assert.False(File.Exists(dest));
        Assert.Single(reported);
        // A second copy without cancellation goes to the same, now absent, destination and must
        // succeed with its last report at 100.
        Assert.Equal(ResultStatus.Success, ImportExportShared.CopyFileToDesPath(source, dest, reported.Add, CancellationToken.None));
        Assert.Equal(100d, reported.Last());
        // After a full copy, ShouldSkipMediaCopy must report the destination as one that needs no
        // new copy.
        Assert.True(ImportExportShared.ShouldSkipMediaCopy(source, dest));
    }

    /// <summary>
    /// A schedule with two programs: one on weekdays 08:00-10:00, one all day on Saturday.
    /// </summary>
    private PlayListData AddProgram(string name)
    {
        // Stores the program right away; the caller's name decides the picture bytes, as described
        // at PictureProgram.
        var program = PictureProgram(name, out _);
        Assert.True(PlayListService.Instance.AddPlayList(program));
        return program;
    }

    private ScheduleData Schedule()
    {
        var uuid = Guid.NewGuid().ToString();
        new ScheduleDataAccess().Insert(new ScheduleEntity { Uuid = uuid, Name = "week-" + uuid[..8], Width = 1920, Height = 1080 });
        // Both programs are stored while the array is built, before any relation is added. Program
        // names use the first four characters of the schedule's Guid. Both relations share the
        // same start and end strings and differ in priority, cron and all-day flag.
        foreach (var (program, priority, cron, allDay) in new[] { (AddProgram("news-" + uuid[..4]), 2, "0 0 8 ? * 2-6", false), (AddProgram("ads-" + uuid[..4]), 1, "0 0 0 ? * 7", true) })
        {
            Assert.True(Schedule2PlayListService.Instance.AddScheduleRelation(new Schedule2Playlist
            {
                Uuid = Guid.NewGuid().ToString(), ScheduleUuid = uuid, PlaylistUuid = program.Uuid, ConstraintName = program.Name, ConstraintPriority = priority,
                ConstraintStartTime = "2025-06-02T08:00:00Z+08:00", ConstraintEndTime = "2025-06-30T09:59:59Z+08:00", ConstraintCron = cron, ConstraintIsCheckAllDay = allDay,
            }));
        }
        return ScheduleListService.Instance.GetScheduleDataByUuid(uuid);
    }

    /// <summary>
    /// Read fresh before each import, since every import adds names the next one must avoid.
    /// </summary>
    private static List<string> ScheduleNames() => ScheduleListService.Instance.GetScheduleDatas().Select(s => s.Name).ToList();

    private static List<string> ProgramNames() => PlayListService.Instance.GetPlayListDatas().Select(p => p.Name).ToList();

    /// <summary>
    /// Orders relations by priority and joins their times, cron and all-day flag into one string.
    /// Names and uuids are left out, so an imported copy with new ids and renamed programs compares
    /// equal to the original.
    /// </summary>
    private static string Relations(ScheduleData schedule) => string.Join(";", schedule.RelationList.OrderBy(r => r.ConstraintPriority).Select(r =>
        $"{r.ConstraintPriority} {r.ConstraintStartTime} {r.ConstraintEndTime} {r.ConstraintCron} {r.ConstraintIsCheckAllDay}"));

    [Fact]
    public void ExportedSchedule_ImportsBackWithItsRelationsAndPrograms_AndASecondImportRenames()
    {
        var schedule = Schedule();
        var export = Path.Combine(_folder, "usb");
        Assert.True(ScheduleExportBLL.ExportSchedule(schedule, Device, export, false, (_, _, _) => { }, CancellationToken.None));
        var progress = new List<ProgressStatus>();

        // The first import points at the program folder and the second at the export root, and
        // both must succeed. ScheduleNames() is read again for the second call, so that call sees
        // the "(1)" copy.
        Assert.True(ScheduleImportBLL.ImportSchedule(Path.Combine(export, "program"), ScheduleNames(), ProgramNames(), (s, _, _) => progress.Add(s), CancellationToken.None));
        Assert.True(ScheduleImportBLL.ImportSchedule(export, ScheduleNames(), ProgramNames(), (_, _, _) => { }, CancellationToken.None));

        Assert.Equal(ProgressStatus.Finish, progress.Last());
        Assert.DoesNotContain(ProgressStatus.Failed, progress);
        var all = ScheduleListService.Instance.GetScheduleDatas();
        // The original name is already taken, so the first import is expected as "(1)" and the
        // second as "(2)".
        foreach (var name in new[] { schedule.Name + "(1)", schedule.Name + "(2)" })
        {
            var imported = Assert.Single(all, s => s.Name == name);
            Assert.Equal((1920d, 1080d), (imported.Width, imported.Height));
            Assert.Equal(Relations(schedule), Relations(imported));
            Assert.True(ScheduleListService.Instance.GetPlaylistByScheduleModel(imported, Device, out var programs));
            // name[^3..] takes the last three characters, "(1)" or "(2)". Imported programs must
            // carry their constraint names plus that same suffix, e.g. "news-1a2b(1)".
            var suffix = name[^3..];
            Assert.Equal(schedule.RelationList.Select(r => r.ConstraintName + suffix).Order(), programs.Select(p => p.Name).Order());
            var widget = programs[0].SceneItems[0].Page.WidgetContainers[0].Contents.Widgets[0];
            // The imported widget's OriginalDataSource must equal the Media config path built from
            // its DataSource, and that file must exist.
            Assert.Equal(CommonFolderHelper.GetConfigPath(widget.DataSource, "Media"), widget.OriginalDataSource);
            Assert.True(File.Exists(widget.OriginalDataSource));
        }
        // The original schedule stays untouched and its name is still unique.
        Assert.Single(all, s => s.Name == schedule.Name);
    }

    [Fact]
    public void BatchExportOfTwoSchedules_WritesBothToOneFolder_AndBatchImportBringsBothBack()
    {
        // Two schedules, each with its own two freshly stored programs.
        var (first, second) = (Schedule(), Schedule());
        var export = Path.Combine(_folder, "usb");
        var progress = new List<(int Completed, int Total, int Percent)>();

        var exported = BatchScheduleExportBLL.Export([first, second], Device, export, (c, t, p) => progress.Add((c, t, p)), CancellationToken.None);

        // On success FailedItem is null and CompletedCount counts both schedules.
        Assert.Equal((BatchImportExportOutcome.Success, 2, null), (exported.Outcome, exported.CompletedCount, exported.FailedItem));
        Assert.Equal((2, 2, 100), progress.Last());
        // The reported percent never decreases across the batch.
        Assert.Equal(progress.Select(p => p.Percent).Order(), progress.Select(p => p.Percent));
        var command = FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(Path.Combine(export, "command.json"));
        // Both schedules share one command.json, with entries in the order the schedules were
        // passed.
        Assert.Equal(new[] { first.Name, second.Name }, command.ProgramInfos.Select(p => p.Name));

        // Import with a null progress callback. The current names already include both schedules,
        // so the copies are expected with "(1)".
        var imported = BatchScheduleImportBLL.Import(export, ScheduleNames(), ProgramNames(), null, CancellationToken.None);
        Assert.Equal((BatchImportExportOutcome.Success, 2), (imported.Outcome, imported.CompletedCount));
        Assert.Equal(Relations(second), Relations(ScheduleListService.Instance.GetScheduleDatas().Single(s => s.Name == second.Name + "(1)")));
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // A token cancelled before the call must give Canceled, even with empty name lists.
        Assert.Equal(BatchImportExportOutcome.Canceled, BatchScheduleImportBLL.Import(export, [], [], null, cts.Token).Outcome);
    }
}
