using System.IO;
using AiServiceStandIn;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.BLL.Cloud.Login;
using Brireria.Core.AiBeautify.Model;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.AiCommon;
using Config;
using Xunit;

namespace Brireria.Tests.AiBeautify;

/// <summary>The editor's AI beautify entry following the executor's progress against the AI service stand-in.</summary>
[Collection(DataFolderCollection.Name)]
public class AiBeautifyEntryTests
{
    [Fact]
    public async Task BeautifyProgress_ExecutorRunningSteps_AdvanceTheOverlaySteps_AndReadyHidesIt()
    {
        using var folder = new TempDataFolder();
        await using var cloud = await StandInAiService.StartAsync(port: 0);
        Environment.SetEnvironmentVariable(CommonUrl.CloudUrlVariable, cloud.BaseUrl);
        try
        {
            AiBeautifyServices.Init(TimeSpan.FromMilliseconds(5));
            Assert.True(await new CloudLoginBLL().SignInAsync("tester"));
            var overlay = new AiCommonOverlayViewModel();
            // Five step titles are seeded but only four running steps are expected, so s4 must
            // never become the title.
            overlay.EnsureBeautifyStepsSeeded("s0", "s1", "s2", "s3", "s4");
            overlay.Mode = AiOverlayMode.Running;
            var titles = new List<string?>();
            overlay.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(overlay.Title)) titles.Add(overlay.Title); };
            var hidden = 0;
            // The downloading panel (its texts are resources) is held elsewhere here.
            using var entry = new AiBeautifyEntry(() => null, () => ("pl-1", "page-1", 640, 320), _ => { }, () => { }, () => { }, () => { }, () => { },
                overlay, _ => { }, () => hidden++, tryBeginBeautifyOverlay: () => false);
            // The handler blocks until HandleTaskProgressAsync finishes, so the code that raised
            // the event waits until it has been handled before going on.
            AiBeautifyServices.Task!.ProgressChanged += e => entry.HandleTaskProgressAsync(e).GetAwaiter().GetResult();

            await AiBeautifyServices.Task.SubmitAsync(new AiBeautifySubmitRequest
            {
                PlayListUuid = "pl-1", PageUuid = "page-1", CanvasWidth = 640, CanvasHeight = 320, StyleId = "auto",
                Nodes = new[] { new AiBeautifyLayer { Id = "txt", Type = "text", Width = 300, Height = 40, Text = "新品上市" } },
            });

            // Distinct collapses repeated Title changes. The titles must still arrive in the order
            // s0, s1, s2, s3.
            Assert.Equal(new[] { "s0", "s1", "s2", "s3" }, titles.Distinct());
            Assert.Equal(AiOverlayStepState.Done, overlay.Steps[2].State);
            // The hide callback passed to the entry counts its calls, and only the Ready step
            // should hide the overlay.
            Assert.Equal(1, hidden);
        }
        finally
        {
            // Signs out and clears the URL variable so that later tests in the collection start
            // without either.
            CommonAppConfig.CloudUserInfo = null;
            Environment.SetEnvironmentVariable(CommonUrl.CloudUrlVariable, null);
        }
    }
}
