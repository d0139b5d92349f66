/*
 * Runs the template service against a local AI service whose address is set for the whole class in
 * InitializeAsync; DisposeAsync clears the signed-in cloud user and the environment variable
 * before stopping it. The test lists templates a page at a time, then applies one to the first
 * page of a play list.
 */
using System.Collections.ObjectModel;
using AiServiceStandIn;
using Brireria.BLL.Cloud.Login;
using Brireria.BLL.Cloud.Template;
using Brireria.Core.Program.Model.Data;
using Config;
using Xunit;

namespace Brireria.Tests.UIProgram;

/// <summary>
/// The template gallery's service as TemplateListControlViewModel calls it, against the cloud
/// stand-in: a page of templates for the canvas's orientation, then one applied to the current
/// page. The gallery view, the preview dialog and the canvas refresh are traced.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class TemplateGalleryTests : IAsyncLifetime
{
    private readonly TempDataFolder _folder = new();
    private StandInAiService _cloud = null!;

    public async Task InitializeAsync()
    {
        _cloud = await StandInAiService.StartAsync(port: 0);
        Environment.SetEnvironmentVariable(CommonUrl.CloudUrlVariable, _cloud.BaseUrl);
    }

    public async Task DisposeAsync()
    {
        CommonAppConfig.CloudUserInfo = null;
        Environment.SetEnvironmentVariable(CommonUrl.CloudUrlVariable, null);
        await _cloud.DisposeAsync();
        _folder.Dispose();
    }

    [Fact]
    public async Task TemplateList_ByOrientationAndPage_ThenApplyToCurrentPage()
    {
        var service = new TemplateService();
        // One template per page, for a 1080 by 1920 canvas, which the later check shows resolves
        // to portrait.
        var query = new TemplateListQuery { PageSize = 1, Orientation = TemplateOrientationResolver.Resolve(1080, 1920) };
        // Without sign-in the list call is refused as unauthorized.
        Assert.True((await service.GetListAsync(query, default)).IsUnauthorized);

        Assert.True(await new CloudLoginBLL().SignInAsync("tester"));
        var first = await service.GetListAsync(query, default);
        query.Page = 2;
        var second = await service.GetListAsync(query, default);
        // With page size 1, the first page says more follow and the second says none do.
        Assert.True(first.IsSuccess && first.HasMore && !second.HasMore);
        var all = first.Items.Concat(second.Items).ToList();
        Assert.Equal(2, all.Count);
        Assert.All(all, t => Assert.Equal("portrait", t.Orientation));

        var playList = new PlayListData { SceneItems = new ObservableCollection<SceneData> { new() { Page = new PageData() } } };
        playList.SceneItems[0].Page.Widgets.Add(new WidgetData { Type = "VIDEO" });
        // Applying to scene 0 replaces the existing video widget: afterwards the page holds a
        // single PICTURE widget.
        var result = await service.ApplyTemplateAsync(all[1].Id, playList, 0, 1080, 1920, null, default);

        Assert.True(result.IsSuccess);
        Assert.Contains("\"pages\"", result.TemplatePolotnoJsonText);
        var scene = playList.SceneItems[0];
        Assert.Equal((all[1].Width, all[1].Height), (scene.PolotnoDesignWidth, scene.PolotnoDesignHeight));
        var widget = Assert.Single(scene.Page.Widgets);
        Assert.Equal("PICTURE", widget.Type);
        Assert.EndsWith(".png", widget.DataSource);
        // The picture decoded from OriginalDataSource has the template's own size, the same as the
        // scene's design size.
        var image = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(widget.OriginalDataSource));
        Assert.Equal((all[1].Width, all[1].Height), (image.Width, image.Height));
    }
}
