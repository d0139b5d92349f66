/*
 * Feeds small programs to ProgramCheckManager's individual checks and reads the PageErrorData list
 * they fill: one entry per page with problems, holding its errors in the order the checks ran.
 * Media are real files in a temporary data folder, and device flags decide HDMI and
 * environment-media support. The table tests check the cell limit on single widgets and across a
 * program.
 */
using System.IO;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.Table;
using Brireria.Core.Program.ProgramCheck;
using Brireria.Core.Program.ProgramCheck.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brireria.Tests.Program;

/// <summary>
/// The check before publish, through ProgramCheckManager's own rules in the order its background
/// task runs them (the task itself starts through TaskAsyncHelper.Run, which names WPF types).
/// </summary>
[Collection(DataFolderCollection.Name)]
public sealed class ProgramCheckTests : IDisposable
{
    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    private static WidgetContainerData Window(params WidgetData[] widgets) =>
        new() { Uuid = Guid.NewGuid(), Contents = new Contents { Widgets = new(widgets) } };

    /// <summary>
    /// Type and Name carry the enum name, and DataSource is the bare file name that a missing-file
    /// error reports.
    /// </summary>
    private static WidgetData Widget(MediaTypeEnum type, string source = null) =>
        new() { Uuid = Guid.NewGuid(), Name = type.ToString(), Type = type.ToString(), OriginalDataSource = source, DataSource = Path.GetFileName(source) };

    private static SceneData Page(string name, params WidgetContainerData[] windows)
    {
        var page = new PageData { Name = name };
        foreach (var window in windows)
        {
            page.WidgetContainers.Add(window);
        }
        return new SceneData { Uuid = Guid.NewGuid(), Page = page };
    }

    /// <summary>
    /// A device whose play-manager config says whether HDMI input and environment media can be
    /// played.
    /// </summary>
    private static DeviceModel Device(bool hdmi, bool environment) => new()
    {
        Sn = "SN1",
        SFConfig = new SupportedFunctionConfig { ConfigInfo = new FunctionConfigInfo { PlayManager = new PlayManagerConfig { MediaHdmi = hdmi, EnvironmentalMedia = environment } } },
    };

    /// <summary>
    /// A table whose metadata lists the given rows and columns, so its cell count is rows times
    /// columns.
    /// </summary>
    private static WidgetData Table(int rows, int columns) => new()
    {
        Uuid = Guid.NewGuid(),
        Type = nameof(MediaTypeEnum.TABLE),
        Metadata = new TableInfo { Content = { Rows = Enumerable.Range(0, rows).Select(i => new TableRow(i, 20)).ToList(), Columns = Enumerable.Range(0, columns).Select(i => new TableColumn(i, 70)).ToList() } },
    };

    [Fact]
    public void ProgramCheck_FindsEmptyPageEmptyWindowMissingMediaHdmiAndEnvironmentMedia()
    {
        string picture = Path.Combine(_folder.Path, "a.png");
        File.WriteAllBytes(picture, new byte[10]);
        var empty = Page("empty");
        // A window whose Contents is null, not merely empty.
        var blankWindow = new WidgetContainerData { Uuid = Guid.NewGuid(), Contents = null };
        var media = Page("media", blankWindow, Window(Widget(MediaTypeEnum.PICTURE, picture), Widget(MediaTypeEnum.PICTURE, Path.Combine(_folder.Path, "gone.png"))),
            Window(Widget(MediaTypeEnum.HDMI)), Window(Widget(MediaTypeEnum.RT_MEDIA)));
        var program = new PlayListData { Uuid = "p1", SceneItems = { empty, media } };
        var manager = new ProgramCheckManager();
        var errors = new System.Collections.ObjectModel.ObservableCollection<PageErrorData>();
        Action<ErrorContent> delete = _ => { };

        manager.GetPlayListEmpty(program, errors, delete, null);
        manager.GetMediaNotExsit(program, errors, delete, null);
        manager.GetIsHDMIINSupport(program, Device(false, false), errors, delete, null);
        manager.GetIsEnvironmentMediaSupport(program, Device(false, false), errors, delete, null);

        // The empty page comes first and reports only that it is empty.
        Assert.Equal(new[] { PublishErrorType.PageExistEmpty }, errors[0].Errors.Select(e => e.PublishErrorType));
        var mediaErrors = errors.Single(e => e.SceneUuid == media.Uuid).Errors;
        // All four problems of the media page go into one PageErrorData, in the order the checks
        // ran.
        Assert.Equal(new[] { PublishErrorType.WidgetExistEmpty, PublishErrorType.MediaNotExist, PublishErrorType.UnSupportHDMI, PublishErrorType.UnSupportNoEnvironmentMedia },
            mediaErrors.Select(e => e.PublishErrorType));
        // Errors point at their source: the blank window by uuid and the missing picture by file
        // name.
        Assert.Equal(blankWindow.Uuid, mediaErrors[0].ErrorDataLists.Single().WidgetContainerUuid);
        Assert.Equal("gone.png", mediaErrors[1].ErrorDataLists.Single().FileName);
        Assert.All(mediaErrors, e => Assert.Same(delete, e.DeleteAction));

        // A device that plays HDMI and environment media reports neither.
        var supported = new System.Collections.ObjectModel.ObservableCollection<PageErrorData>();
        manager.GetIsHDMIINSupport(program, Device(true, true), supported, delete, null);
        manager.GetIsEnvironmentMediaSupport(program, Device(true, true), supported, delete, null);
        // A supporting device adds no page entry at all, not even an empty one.
        Assert.Empty(supported);
    }

    [Fact]
    public void ProgramCheck_OverSpecStep_PassesAWindowWithoutContents()
    {
        string video = MediaFiles.Mp4(_folder.Path, "v.mp4", 1920, 1080);
        var program = new PlayListData { Uuid = "p2", SceneItems = { Page("page", new WidgetContainerData { Uuid = Guid.NewGuid(), Contents = null }, Window(Widget(MediaTypeEnum.VIDEO, video))) } };
        var errors = new System.Collections.ObjectModel.ObservableCollection<PageErrorData>();

        // The over-spec step has to pass over the window without Contents; the 1920x1080 video is
        // within spec, so nothing is reported.
        new ProgramCheckManager().GetOverSpec(program, Device(true, true), errors);

        Assert.Empty(errors);
    }

    [Fact]
    public void CheckTableWidgetCells_AtUnderAndOverTheTenThousandCellLimit()
    {
        // The result is (over limit, cell count). 100x100 is exactly 10000 cells and still passes,
        // so only counts above 10000 fail.
        Assert.Equal((false, 10000L), ProgramCheckManager.CheckTableWidgetCells(Table(100, 100)));
        Assert.Equal((false, 9900L), ProgramCheckManager.CheckTableWidgetCells(Table(99, 100)));
        Assert.Equal((true, 10100L), ProgramCheckManager.CheckTableWidgetCells(Table(101, 100)));
        // A table widget without metadata counts as zero cells.
        Assert.Equal((false, 0L), ProgramCheckManager.CheckTableWidgetCells(new WidgetData { Type = nameof(MediaTypeEnum.TABLE) }));

        // 200 rows by 60 columns is 12000 cells, over the limit; the 10x10 table beside it has 100
        // cells and is not reported.
        var over = Table(200, 60);
        var program = new PlayListData { SceneItems = { Page("table", Window(Table(10, 10), over)) } };
        var errors = new System.Collections.ObjectModel.ObservableCollection<PageErrorData>();
        new ProgramCheckManager().GetTableOverLimit(program, errors, _ => { });

        var error = errors.Single().Errors.Single();
        Assert.Equal(PublishErrorType.TableOverLimit, error.PublishErrorType);
        // The single error names the over-limit widget and carries no ignore action;
        // HasTableOverLimit reaches the same verdict for the whole program.
        Assert.Equal(over.Uuid, error.ErrorDataLists.Single().WidgetUuid);
        Assert.Null(error.IngoreAction);
        Assert.True(ProgramCheckManager.HasTableOverLimit(program));
    }
}
