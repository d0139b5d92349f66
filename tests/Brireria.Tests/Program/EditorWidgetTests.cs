using BLL.Program;
using brireria.Core.Device.Model.Device;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.ViewModel.BottomTab;
using Config;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brireria.Tests.Program;

/// <summary>
/// What the editor does with a widget dropped on the canvas, below its WPF views: the widget tab's
/// drag data, as OnAddMediaToScreenAction receives it, built by WidgetDataManager, saved and converted;
/// the page's music list, saved with the program. The drag, the drop, OnAddMediaToScreenAction and its
/// TryResolveMediaAddTarget (PlayListEditViewModel holds a WPF Point field, so the type can't load
/// here), the toolbar and the page strip are WPF: traced.
/// </summary>
[Collection(DataDirCollection.Name)]
public class EditorWidgetTests
{
    public EditorWidgetTests()
    {
        SqliteDataBase.CreateSchema(CommonFolderHelper.DataBasePath);
    }

    private static PlayListData Program(params WidgetContainerData[] windows)
    {
        var page = new SceneData { Uuid = Guid.NewGuid(), Name = "p1", Duration = 10000, RepeatCount = 1, Page = new PageData { Name = "p1" } };
        foreach (var window in windows)
        {
            page.Page.WidgetContainers.Add(window);
        }
        return new PlayListData { Uuid = Guid.NewGuid().ToString(), Name = "p-" + Guid.NewGuid().ToString("N"), Width = 1920, Height = 1080, ProgramType = ProgramType.Normal, SceneItems = { page } };
    }

    [Fact]
    public void WidgetTab_TextWidget_IsArchText_InTheSavedProgramAndThePublishBundle()
    {
        var tab = new WidgetListControlViewModel();
        tab.OnRefreshList();
        // The tab item's drag data is what the canvas drop publishes and OnAddMediaToScreenAction builds from.
        var dropped = Assert.IsType<DragWidgetItem<DragItemData>>(tab.WidgetItems.First(i => i.ItemData.MediaType == MediaType.Text).DragData);
        var text = WidgetDataManager.Instance.CreateWidgetData(dropped, 1080, ProgramType.Normal, 540);
        var program = Program(new WidgetContainerData { Uuid = Guid.NewGuid(), Contents = new Contents { Widgets = { text } } });
        Assert.True(PlayListService.Instance.AddPlayList(program));

        var saved = PlayListService.Instance.GetPlayListDataByUuid(program.Uuid);
        var savedText = saved.SceneItems[0].Page.WidgetContainers[0].Contents.Widgets[0];
        var mediaList = new List<DesUnit>();
        var bundle = ConvertProtocolFactory.CreateProtocolConvert().ToJson(saved, new DeviceModel { Sn = "SN1", MaxWidth = 3840 }, ref mediaList);

        var widget = JObject.Parse(bundle.Playlists[0].Protocol)["sceneItems"][0]["page"]["widgetContainers"][0]["contents"]["widgets"][0];
        Assert.Equal(("ARCH_TEXT", "ARCH_TEXT"), (savedText.Type, (string)widget["type"]));
    }

    [Fact]
    public void PageMusic_TwoTracksAddedOneDeleted_ListShowsEachChange_ProgramKeepsTheRest()
    {
        var program = Program();
        var music = program.SceneItems[0].Page.Border.AudioListData;
        int changes = 0;
        music.audioList.CollectionChanged += (_, _) => changes++;
        music.audioList.Add(new AudioDetail { name = "a", dataSource = "a.mp3", duration = 3000 });
        music.audioList.Add(new AudioDetail { name = "b", dataSource = "b.mp3", duration = 4000 });
        music.audioList.Remove(music.audioList[0]);
        music.SetDurationTime();
        Assert.True(PlayListService.Instance.AddPlayList(program));

        var saved = PlayListService.Instance.GetPlayListDataByUuid(program.Uuid).SceneItems[0].Page.Border.AudioListData;
        Assert.Equal((3, "b", 4000L), (changes, Assert.Single(saved.audioList).name, saved.durationTime));
    }
}
