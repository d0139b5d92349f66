/*
 * Runs programs through the protocol converter and the preview path, then checks the result:
 * resource entries, thumbnails, protocol file names and MD5s, and the JSON of each page. Each test
 * gets a TempDataFolder, under which the preview output is expected. The constructor sets TZ to a
 * fixed zone and clears TimeZoneInfo's cache so the new zone is read. Dispose restores the old
 * value and clears the cache again. Page wraps one widget in one container and one scene, with
 * optional constraints.
 */
using System.IO;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brireria.Tests.Program;

/// <summary>
/// A program to the device bundle (ToJson): protocol files, media resources and thumbnails.
/// </summary>
[Collection(DataFolderCollection.Name)]
public sealed class ConvertTests : IDisposable
{
    private readonly TempDataFolder _folder = new();
    /// <summary>
    /// Null when TZ was unset; setting null back removes the variable again.
    /// </summary>
    private readonly string _oldZone = Environment.GetEnvironmentVariable("TZ");

    public ConvertTests()
    {
        // The protocol writes times as +08:00; the end-of-day rule reads them in local time.
        Environment.SetEnvironmentVariable("TZ", "Asia/Shanghai");
        // Without this, TimeZoneInfo.Local would keep the zone it cached before TZ changed.
        TimeZoneInfo.ClearCachedData();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TZ", _oldZone);
        TimeZoneInfo.ClearCachedData();
        _folder.Dispose();
    }

    private static SceneData Page(WidgetData widget, List<Constraints> constraints = null)
    {
        var page = new PageData { Name = widget.Name };
        page.WidgetContainers.Add(new WidgetContainerData { Uuid = Guid.NewGuid(), Name = "w", Contents = new Contents { Widgets = { widget } } });
        // Constraints stays null unless given, which is the case expected to come out as an
        // always-playing window.
        return new SceneData { Uuid = Guid.NewGuid(), Page = page, RepeatCount = 1, Constraints = constraints };
    }

    [Fact]
    public void ToJson_PictureAndTextProgram_GivesPlanlistWithMd5sSizesDurationsAndConstraints()
    {
        string picture = Path.Combine(_folder.Path, "photo.png");
        File.WriteAllBytes(picture, Enumerable.Range(0, 300).Select(i => (byte)i).ToArray());
        string md5 = FileManager.GetMD5WithFilePath(picture);
        // Duration 5000 with RepeatCount 2 is expected in the playlist as 10000 with repeat 1.
        var image = new WidgetData { Uuid = Guid.NewGuid(), Name = "image", Type = nameof(MediaTypeEnum.PICTURE), OriginalDataSource = picture, DataSource = md5 + ".png", Duration = 5000, RepeatCount = 2 };
        var text = new WidgetData
        {
            Uuid = Guid.NewGuid(), Name = "text", Type = nameof(MediaTypeEnum.ARCH_TEXT), Duration = 8000, RepeatCount = 1,
            Metadata = new RichTextInfo { Content = { DisplayStyle = { Type = SwitchingType.STATIC, PageSwitchAttributes = new PageSwitchAttributes { RemainDuration = 3 } } } },
        };
        // A bounded range with isNotForever set and a cron over all seven days. Its end time is
        // written with 00 seconds and is expected back with 59.
        var june = new List<Constraints> { new() { StartTime = "2025-06-01T08:00:00Z+08:00", EndTime = "2025-06-30T23:59:00Z+08:00", isNotForever = true, Cron = new List<string> { "0 0 0 ? * 1,2,3,4,5,6,7" } } };
        var program = new PlayListData { Uuid = Guid.NewGuid().ToString(), Name = "show", Width = 1920, Height = 1080, SceneItems = { Page(image), Page(text, june) } };
        var mediaList = new List<DesUnit>();

        // mediaList is passed by ref; its contents are not checked here.
        Planlist planlist = ConvertProtocolFactory.CreateProtocolConvert().ToJson(program, new DeviceModel { Sn = "SN1", MaxWidth = 3840 }, ref mediaList);

        Assert.NotNull(planlist);
        var resource = Assert.Single(planlist.Resources);
        // Size is the 300 bytes written, Url is the local path, and the MD5 also names the file.
        Assert.Equal((md5 + ".png", md5, 300L, picture, "PICTURE"), (resource.FileName, resource.Md5, resource.Size.Value, resource.Url, resource.Type));
        string placeholderMd5 = FileManager.GetMD5WithFilePath(Path.Combine(AppContext.BaseDirectory, "Images", "PlaceholderPicture.png"));
        // The one thumbnail expected is the placeholder picture in the Images folder beside the
        // test binaries.
        Assert.Equal(placeholderMd5, Assert.Single(planlist.Thumbnails).Md5);
        // The Concat order is relation, solution, playlist, constraint, with one file each.
        Assert.Equal(new[] { "playSolutionRelation.json", "play_solution.json", "playlist0.json", "schedule_constraint.json" },
            planlist.PlayRelations.Concat(planlist.PlaySolutions).Concat(planlist.Playlists).Concat(planlist.ScheduleConstraints).Select(u => u.FileName));
        // Each playlist's and relation's Md5 is the MD5 of its protocol string, so any change in
        // the JSON changes it.
        Assert.All(planlist.Playlists.Concat(planlist.PlayRelations), u => Assert.Equal(FileManager.GetMD5WithString(u.Protocol), u.Md5));

        JObject playlist = JObject.Parse(planlist.Playlists[0].Protocol);
        JToken imagePage = playlist["sceneItems"][0], textPage = playlist["sceneItems"][1];
        JToken imageWidget = imagePage["page"]["widgetContainers"][0]["contents"]["widgets"][0];
        Assert.Equal((10000L, 1, md5 + ".png"), ((long)imageWidget["duration"], (int)imageWidget["repeatCount"], (string)imageWidget["dataSource"]));
        // A page without constraints plays always; a dated page ends at 23:59:59 of its last day.
        Assert.Equal(("1970-01-01T00:00:00Z+08:00", "4012-01-01T23:59:59Z+08:00"), ((string)imagePage["constraints"][0]["startTime"], (string)imagePage["constraints"][0]["endTime"]));
        // The constraint generated for the unconstrained page has no isNotForever field.
        Assert.Null(imagePage["constraints"][0]["isNotForever"]);
        // The text's page time goes out in milliseconds.
        Assert.Equal(3000, (int)textPage["page"]["widgetContainers"][0]["contents"]["widgets"][0]["metadata"]["content"]["displayStyle"]["pageSwitchAttributes"]["remainDuration"]);
        // The end time given as 23:59:00 comes out as 23:59:59 on the same day.
        Assert.Equal(("2025-06-01T08:00:00Z+08:00", "2025-06-30T23:59:59Z+08:00"), ((string)textPage["constraints"][0]["startTime"], (string)textPage["constraints"][0]["endTime"]));
    }

    [Fact]
    public void Preview_ConvertsTheProgramIntoThePreviewFolder_AndOpensTheRendererOnThePage()
    {
        string picture = Path.Combine(_folder.Path, "photo.png");
        File.WriteAllBytes(picture, new byte[64]);
        string name = FileManager.GetMD5WithFilePath(picture) + ".png";
        var image = new WidgetData { Uuid = Guid.NewGuid(), Name = "image", Type = nameof(MediaTypeEnum.PICTURE), OriginalDataSource = picture, DataSource = name, Duration = 5000 };
        var program = new PlayListData { Uuid = Guid.NewGuid().ToString(), Name = "show", Width = 1920, Height = 1080, SceneItems = { Page(image), Page(image) } };

        // Page index 1 is the second of the two pages, and both pages use the same picture.
        Assert.True(Brireria.Core.Program.Publish.Preview.TryStartOrActivatePreview(program, new DeviceModel { Sn = "SN1", MaxWidth = 3840 }, 1));

        string folder = AppPreviewCore.PreviewRenderer.OpenProgramFolder;
        // Output goes to Preview/<program Uuid> under the data folder, and the renderer records
        // the page index.
        Assert.Equal((Path.Combine(_folder.Path, "Preview", program.Uuid), 1), (folder, AppPreviewCore.PreviewRenderer.OpenPageIndex));
        Assert.True(File.Exists(Path.Combine(folder, "playlist0.json")));
        Assert.True(File.Exists(Path.Combine(folder, name)));
        // A null device makes the call return false.
        Assert.False(Brireria.Core.Program.Publish.Preview.TryStartOrActivatePreview(program, null, 0));
    }
}
