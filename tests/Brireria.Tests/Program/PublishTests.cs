/*
 * Drives program and schedule publishing end to end against a StandInDevice started per test, then
 * checks what reached the device's state store and its program list. PictureProgram and Beautified
 * build the content, and Device maps the started settings to a DeviceModel. PublishAndWait and
 * StartAndWait start a publish, wait for the task centre's end message and collect group progress
 * along the way. The AI tests first register the beautify executors through RegisterAiExecutors,
 * and then assert that pages go out as their stored page images instead of the original picture.
 * Every await is bounded by Wait.
 */
using System.IO;
using Base.MessageCenter;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;
using Brireria.Core.Device.Program;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Publish;
using Brireria.Core.TaskCenter;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.TaskCenter;
using Config;
using DeviceStandIn;
using Newtonsoft.Json;
using Xunit;

namespace Brireria.Tests.Program;

/// <summary>
/// Publishing a program or schedule to DeviceStandIn on 127.0.0.1 (device ports 16674/16675). The
/// DataDir collection runs apart from all others, so the stand-in's ports are free. The task centre's
/// TaskCenterDB and the schedule executor's PlayListManager are singletons that keep the data folder
/// of their first use, so these tests use the DataDir collection's one folder, as the services' tests do.
/// </summary>
[Collection(DataDirCollection.Name)]
public sealed class PublishTests
{
    /// <summary>
    /// Upper bound for every awaited device reply and task end. WaitAsync throws TimeoutException
    /// once it passes, so a stuck publish fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    private readonly string _folder;

    public PublishTests(DataDirFixture dataDir)
    {
        _folder = dataDir.Folder;
        // Runs before every test against the shared folder's database, so it is also called on a
        // database that already has the schema.
        SqliteDataBase.CreateSchema(CommonFolderHelper.DataBasePath);
    }

    /// <summary>
    /// Points the device model at the address and ports of the started StandInDevice, with an empty
    /// PlayManagerConfig nested in its function config.
    /// </summary>
    private static DeviceModel Device(StandInSettings settings) => new()
    {
        Sn = settings.Sn,
        IpAddress = settings.Address,
        TerminalEntrancePortHttps = settings.HttpsPort,
        TerminalEntrancePortWebSocket = settings.WebSocketPort,
        MaxWidth = 3840,
        SFConfig = new SupportedFunctionConfig { ConfigInfo = new FunctionConfigInfo { PlayManager = new PlayManagerConfig() } },
    };

    /// <summary>A one-page program whose picture is a bit over 1 MB, so it goes up in two chunks.</summary>
    private (PlayListData Program, string PictureMd5) PictureProgram(string name)
    {
        // The bytes follow the repeating pattern (i * 7) cast to a byte, so every picture made
        // here has the same content and therefore the same MD5.
        string picture = Path.Combine(_folder, name + ".png");
        File.WriteAllBytes(picture, Enumerable.Range(0, 1_200_000).Select(i => (byte)(i * 7)).ToArray());
        // The MD5 names the file on the device: the widget's DataSource is md5 + ".png", which is
        // the key the tests later read under program/files.
        string md5 = FileManager.GetMD5WithFilePath(picture);
        var page = new PageData { Name = "page" };
        page.WidgetContainers.Add(new WidgetContainerData { Uuid = Guid.NewGuid(), Name = "w", Contents = new Contents { Widgets = { new WidgetData { Uuid = Guid.NewGuid(), Name = "image", Type = nameof(MediaTypeEnum.PICTURE), OriginalDataSource = picture, DataSource = md5 + ".png", Duration = 5000 } } } });
        var program = new PlayListData { Uuid = Guid.NewGuid().ToString(), Name = name, Width = 1920, Height = 1080, SceneItems = { new SceneData { Uuid = Guid.NewGuid(), Page = page, RepeatCount = 1 } } };
        return (program, md5);
    }

    private static async Task<ProgramInfo> ListedProgram(DeviceModel device, string identifier)
    {
        // GetDeviceProgramList answers through a callback, so its result is captured in a
        // TaskCompletionSource and awaited under Wait.
        var list = new TaskCompletionSource<ResultData<DevicePlayListData>>();
        new DeviceProgramRepository(device).GetDeviceProgramList(list.SetResult, new Dictionary<string, string>());
        // Assert.Single fails unless exactly one listed program carries the identifier, which
        // callers pass as the program's or schedule's Uuid.
        return Assert.Single((await list.Task.WaitAsync(Wait)).Data.programInfos, p => p.identifier == identifier);
    }

    /// <summary>StartPublish, then the task's end as the task centre reports it, and the group progress on the way.</summary>
    private static Task<(TaskMetadata Task, List<int> Progress)> PublishAndWait(DeviceModel device, PlayListData program) =>
        StartAndWait(program.Name, () => Publish.StartPublish(device, program, Guid.NewGuid().ToString()));

    /// <summary>
    /// Subscribes before calling start, so a task that ends quickly cannot post its end message
    /// before anyone listens. Both handlers filter on the task name, which is the program or
    /// schedule name.
    /// </summary>
    private static async Task<(TaskMetadata Task, List<int> Progress)> StartAndWait(string name, Action start)
    {
        var progress = new List<int>();
        var ended = new TaskCompletionSource<TaskMetadata>();
        EventHandler<MessageEventArgs> onProgress = (_, e) =>
        {
            if (e.Data is TaskGroupProgressInfo info && info.TaskName == name)
            {
                // Values are kept in arrival order, and the first test checks that this order
                // never goes down.
                progress.Add(info.TotalProgress);
            }
        };
        EventHandler<MessageEventArgs> onStatus = (_, e) =>
        {
            // Only Completed and Failed end the wait. TrySetResult ignores any later end message
            // for the same name.
            if (e.Data is TaskMetadata task && task.TaskName == name && task.TaskStatus is CustomTaskStatus.Completed or CustomTaskStatus.Failed)
            {
                ended.TrySetResult(task);
            }
        };
        MessageCenter.Instance.Subscribe("TaskCenter_TaskGroupProgressChanged", onProgress);
        MessageCenter.Instance.Subscribe("TaskCenter_TaskStatusChanged", onStatus);
        try
        {
            start();
            return (await ended.Task.WaitAsync(Wait), progress);
        }
        finally
        {
            // MessageCenter.Instance is shared by all tests, so both handlers are removed even
            // when the wait times out. Otherwise they would keep reacting to later tasks with the
            // same name.
            MessageCenter.Instance.Unsubscribe("TaskCenter_TaskGroupProgressChanged", onProgress);
            MessageCenter.Instance.Unsubscribe("TaskCenter_TaskStatusChanged", onStatus);
        }
    }

    [Fact]
    public async Task StartPublish_SmallProgram_SendsFilesAndBundleToTheDevice_ReachesProgress100_AndIsListedThere()
    {
        var settings = new StandInSettings();
        await using var standIn = await StandInDevice.StartAsync(settings);
        var device = Device(settings);
        var (program, pictureMd5) = PictureProgram("publish-show");

        var (task, progress) = await PublishAndWait(device, program);

        Assert.Equal(CustomTaskStatus.Completed, task.TaskStatus);
        // The media, the page thumbnail (the placeholder) and the bundle's protocol files arrived whole.
        string placeholderMd5 = FileManager.GetMD5WithFilePath(Path.Combine(AppContext.BaseDirectory, "Images", "PlaceholderPicture.png"));
        Assert.Equal(pictureMd5, (string)standIn.State.Get($"program/files/{pictureMd5}.png/md5"));
        Assert.Equal(placeholderMd5, (string)standIn.State.Get($"program/files/{placeholderMd5}.png/md5"));
        Assert.All(new[] { "playSolutionRelation.json", "play_solution.json", "playlist0.json", "schedule_constraint.json" },
            name => Assert.NotNull((string)standIn.State.Get($"program/files/{name}/md5")));
        // Progress rises through the upload to 100, and the finished task leaves the task list.
        Assert.Equal(progress.OrderBy(p => p), progress);
        // The sorted-copy comparison above shows no value went down. This line also needs one
        // value strictly between 20 and 99, so a jump straight to 100 fails.
        Assert.Contains(progress, p => p > 20 && p < 99);
        Assert.Equal(100, progress.Last());
        // A completed task is removed from PublichTaskManager's list, while the failure test
        // checks that a failed one stays.
        Assert.DoesNotContain(PublichTaskManager.GetInstance().GetAllTasks(), t => t.TaskName == program.Name);

        var listed = await ListedProgram(device, program.Uuid);
        // Name, status code and Normal type are compared as one tuple for the entry listed under
        // the program's Uuid.
        Assert.Equal((program.Name, 1, DeviceProgramType.Normal), (listed.name, listed.statusCode, listed.programType));
    }

    [Fact]
    public async Task StartPublish_ToADeviceThatDoesNotAnswer_EndsFailed_AndStaysInTheTaskList()
    {
        var settings = new StandInSettings();
        // Starting and at once disposing the device leaves settings whose address and ports
        // nothing answers on.
        await (await StandInDevice.StartAsync(settings)).DisposeAsync();
        var (program, _) = PictureProgram("unreachable-show");

        var (task, _) = await PublishAndWait(Device(settings), program);

        Assert.Equal(CustomTaskStatus.Failed, task.TaskStatus);
        // The failed task is matched here by its TaskId.
        Assert.Contains(PublichTaskManager.GetInstance().GetAllTasks(), t => t.TaskId == task.TaskId);
    }

    /// <summary>
    /// The schedule list's publish (PublishScheduleCommand) hands the stored schedule and the tree's device to
    /// StartPublishSchedule, whose task runs on the schedule executor that App registers; the list's result
    /// message and the no-device message (ResultBox) are WPF: traced.
    /// </summary>
    [Fact]
    public async Task PublishSchedule_FromTheList_TwoProgramsArriveAndPlay_NoDeviceOrNoProgramsDoNotThrow()
    {
        var settings = new StandInSettings();
        await using var standIn = await StandInDevice.StartAsync(settings);
        var device = Device(settings);
        var (first, pictureMd5) = PictureProgram("list-show-1");
        var programs = new[] { first, PictureProgram("list-show-2").Program };
        var schedule = new ScheduleData { Uuid = Guid.NewGuid().ToString(), Name = "list-week" };
        // Registered before publishing, as App does. These programs have no beautify record, and
        // the picture check below shows their original pictures are still sent.
        RegisterAiExecutors();
        foreach (var program in programs)
        {
            // The relations refer to programs by PlaylistUuid alone, so each program is stored
            // through PlayListManager first.
            new PlayListManager().AddPlayList(program);
            schedule.RelationList.Add(new Schedule2Playlist { Uuid = Guid.NewGuid().ToString(), PlaylistUuid = program.Uuid });
        }

        // With a null device StartPublishSchedule returns false instead of throwing.
        Assert.False(Publish.StartPublishSchedule(null, schedule, Guid.NewGuid().ToString()));
        // The Assert.True runs inside start, so it happens after both handlers are subscribed.
        var (task, _) = await StartAndWait(schedule.Name, () => Assert.True(Publish.StartPublishSchedule(device, schedule, Guid.NewGuid().ToString())));

        Assert.Equal(CustomTaskStatus.Completed, task.TaskStatus);
        Assert.Equal(pictureMd5, (string)standIn.State.Get($"program/files/{pictureMd5}.png/md5"));
        // The two programs arrive as playlist0.json and playlist1.json, alongside
        // schedule_constraint0.json.
        Assert.All(new[] { "playlist0.json", "playlist1.json", "schedule_constraint0.json" },
            name => Assert.NotNull((string)standIn.State.Get($"program/files/{name}/md5")));
        var listed = await ListedProgram(device, schedule.Uuid);
        Assert.Equal((schedule.Name, 1, DeviceProgramType.Schedule), (listed.name, listed.statusCode, listed.programType));

        var empty = new ScheduleData { Uuid = Guid.NewGuid().ToString(), Name = "empty-week" };
        // A schedule with no relations still yields a task end for its name, and that end is
        // Failed rather than an exception.
        var (failed, _) = await StartAndWait(empty.Name, () => Publish.StartPublishSchedule(device, empty, Guid.NewGuid().ToString()));
        Assert.Equal(CustomTaskStatus.Failed, failed.TaskStatus);
    }

    /// <summary>The program's first page beautified (Ready, with its page image), and the AI executors registered as App does.</summary>
    private string Beautified(PlayListData program)
    {
        // The page image is text bytes, not a real picture; only the MD5 the asset store returns
        // for it is checked.
        string png = Path.Combine(_folder, program.Name + "-page.png");
        File.WriteAllBytes(png, System.Text.Encoding.UTF8.GetBytes("page image of " + program.Name));
        // WritePageImageFromFile returns the MD5 under which the image is stored, and the AI tests
        // expect the device to receive it as md5.png.
        string md5 = new AiBeautifyAssetStore().WritePageImageFromFile(png);
        program.SceneItems[0].Duration = 5000;
        // The record is keyed by the program's Uuid and the first scene's Uuid, with status Ready
        // and the stored image's MD5.
        new AiBeautifyPageRepository().Upsert(new AiBeautifyPageEntity { PlayListUuid = program.Uuid, PageUuid = program.SceneItems[0].Uuid.ToString(), BeautifyStatus = BeautifyStatus.Ready, PageImageMd5 = md5 });
        RegisterAiExecutors();
        return md5;
    }

    private static void RegisterAiExecutors()
    {
        // One rasterizer is shared by both AI executors, which wrap the plain program and schedule
        // executors.
        var rasterizer = new AiBeautifyRasterizer();
        PublichTaskManager.GetInstance().RegisterExecutors(new AiBeautifyPublishExecutor(new PublishPlayListExecutor(), rasterizer),
            new AiBeautifyPublishScheduleExecutor(new PublishScheduleTaskExecutor(), rasterizer));
    }

    /// <summary>The editor page opens a Ready page in the renderer's HTML editor; the publish gate persists it as the page image.</summary>
    [Fact]
    public async Task HtmlEditorPersist_OfAReadyPage_StoresItsCaptureAsThePageImage_ThatPublishSends()
    {
        var settings = new StandInSettings();
        await using var standIn = await StandInDevice.StartAsync(settings);
        var (program, pictureMd5) = PictureProgram("ai-edited-show");
        string page = program.SceneItems[0].Uuid.ToString();
        program.SceneItems[0].Duration = 5000;
        var pages = new AiBeautifyPageRepository();
        // Ready but with no PageImageMd5 yet; the editor's Persist fills it in, and it is read
        // back after Close.
        pages.Upsert(new AiBeautifyPageEntity { PlayListUuid = program.Uuid, PageUuid = page, BeautifyStatus = BeautifyStatus.Ready });
        RegisterAiExecutors();
        using var editor = new AiBeautifyHtmlEditorHost();

        editor.Open(program.Uuid, page, (int)program.Width, (int)program.Height);
        Assert.True(editor.Persist(CancellationToken.None).Success);
        editor.Close();
        // The ! asserts the record still exists after Persist; its MD5 is the file expected on the
        // device.
        string md5 = pages.Get(program.Uuid, page)!.PageImageMd5;
        var (task, _) = await PublishAndWait(Device(settings), program);

        Assert.Equal(CustomTaskStatus.Completed, task.TaskStatus);
        Assert.Equal(md5, (string)standIn.State.Get($"program/files/{md5}.png/md5"));
        // Null means the original picture never reached the device, so the page went out only as
        // its image.
        Assert.Null(standIn.State.Get($"program/files/{pictureMd5}.png/md5"));
    }

    [Fact]
    public async Task ScheduleExecutor_BeautifiedProgramOfTheSchedule_IsSentAsItsPageImage()
    {
        var settings = new StandInSettings();
        await using var standIn = await StandInDevice.StartAsync(settings);
        var device = Device(settings);
        var (program, pictureMd5) = PictureProgram("ai-schedule-show");
        string md5 = Beautified(program);
        new PlayListManager().AddPlayList(program);
        var schedule = new ScheduleData { Uuid = Guid.NewGuid().ToString(), Name = "ai-week", RelationList = { new Schedule2Playlist { Uuid = Guid.NewGuid().ToString(), PlaylistUuid = program.Uuid } } };
        // Built by hand with the DeviceModel attached, because this test hands the task to the
        // schedule executor through AddTask instead of going through Publish.StartPublishSchedule.
        var task = new TaskMetadata { TaskId = Guid.NewGuid().ToString(), TransactionId = Guid.NewGuid().ToString(), TaskName = schedule.Name, DeviceSn = device.Sn, DeviceModel = device };
        // The task's row is written to the TaskCenterDB singleton, with the schedule serialized as
        // TaskContent, before AddTask runs.
        NormalSingleton<TaskCenterDB>.Instance.Insert(new TaskCenterEntity { TaskId = task.TaskId, TaskName = task.TaskName, DeviceSn = task.DeviceSn, TaskContent = JsonConvert.SerializeObject(schedule) });
        var ended = new TaskCompletionSource<CustomTaskStatus>();
        // The handler reads the status from the task object passed to AddTask, not from the event
        // args.
        EventHandler<TaskStatusChangedEventArgs> onStatus = (_, e) => { if (task.TaskStatus is CustomTaskStatus.Completed or CustomTaskStatus.Failed) ended.TrySetResult(task.TaskStatus); };
        PublichTaskManager.GetInstance().TaskStatusChanged += onStatus;
        PublichTaskManager.GetInstance().AddTask(task, PublichTaskManager.GetInstance().ScheduleExecutor);

        Assert.Equal(CustomTaskStatus.Completed, await ended.Task.WaitAsync(Wait));
        PublichTaskManager.GetInstance().TaskStatusChanged -= onStatus;
        Assert.Equal(md5, (string)standIn.State.Get($"program/files/{md5}.png/md5"));
        Assert.Null(standIn.State.Get($"program/files/{pictureMd5}.png/md5"));
    }
}
