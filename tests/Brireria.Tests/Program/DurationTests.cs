/*
 * Checks the duration helpers in Utils on programs built in memory. Widget makes a widget with a
 * given length, repeat and type. Page puts widgets straight into PageData.Widgets and sets the
 * scene's rules, repeat and stored duration. Tests read totals, CalculatedDuration and widget
 * fields after the calls, and call several helpers twice to show that a second run changes
 * nothing.
 */
using Brireria.Core.Program;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brireria.Tests.Program;

/// <summary>
/// Program durations (Utils): page and program totals under the play rules.
/// </summary>
public class DurationTests
{
    /// <summary>
    /// The type defaults to PICTURE_GROUP; Name and Type both take the enum's text.
    /// </summary>
    private static WidgetData Widget(long duration, int? repeat = 1, MediaTypeEnum type = MediaTypeEnum.PICTURE_GROUP) =>
        new() { Name = type.ToString(), Type = type.ToString(), Duration = duration, RepeatCount = repeat };

    private static SceneData Page(string rules, int repeat, long? duration, params WidgetData[] widgets)
    {
        var page = new PageData { Name = "p" };
        foreach (var widget in widgets)
        {
            page.Widgets.Add(widget);
        }
        return new SceneData { Uuid = Guid.NewGuid(), Page = page, Rules = rules, RepeatCount = repeat, Duration = duration };
    }

    [Fact]
    public void ProgramTotal_TimesPageIsLongestWidgetTimesRepeat_DurationPageIsItsDuration()
    {
        // The page's widgets reach 20000 at most. One container adds 5000 and 8000, and another
        // has null Widgets, which the sum must tolerate.
        var times = Page("TIMES", 2, 10000, Widget(10000), Widget(20000));
        times.Page.WidgetContainers.Add(new WidgetContainerData { Contents = new Contents { Widgets = { Widget(5000), Widget(8000) } } });
        times.Page.WidgetContainers.Add(new WidgetContainerData { Contents = new Contents { Widgets = null } });
        var duration = Page("DURATION", 3, 30000, Widget(90000));
        var program = new PlayListData { SceneItems = { times, duration } };

        // The TIMES page gives its longest widget, 20000, times repeat 2, which is 40000. The
        // DURATION page gives its stored 30000, ignoring repeat 3 and the 90000 widget. The total
        // is 70000.
        Assert.Equal(70000, Utils.GetTotalDurationByPlayListData(program));
        Assert.Equal(20000, times.CalculatedDuration);
        Assert.Equal(70000, Utils.GetTotalDurationByPlayListData(program));
        Assert.Equal(70000, Utils.GetTotalDurationByPlayListData(program, true));
        // A JT program takes every page's stored Duration.
        program.ProgramType = ProgramType.JT;
        // Stored durations 10000 plus 30000, with no repeat applied.
        Assert.Equal(40000, Utils.GetTotalDurationByPlayListData(program));
    }

    [Fact]
    public void NormalizeWidgetRepeatCount_FoldsCountIntoDuration_ButVideoDropsIt()
    {
        var picture = Widget(5000, 3);
        var video = Widget(7000, 4, MediaTypeEnum.VIDEO);
        var unset = Widget(6000, null);
        var program = new PlayListData { SceneItems = { Page("TIMES", 1, null, picture, video, unset) } };

        // Called twice to show the folding happens once. The picture's 5000 times 3 becomes 15000
        // with repeat 1, the video keeps 7000 and its count drops to 1, and a null count is left
        // alone.
        Utils.NormalizeWidgetRepeatCount(program);
        Utils.NormalizeWidgetRepeatCount(program);

        Assert.Equal((15000L, (int?)1), (picture.Duration, picture.RepeatCount));
        Assert.Equal((7000L, (int?)1), (video.Duration, video.RepeatCount));
        Assert.Equal((6000L, (int?)null), (unset.Duration, unset.RepeatCount));
    }

    [Fact]
    public void RecalculateAfterEdit_KeepsUserSetDuration_UntilWidgetsChangeTheResult()
    {
        var page = Page("TIMES", 1, null, Widget(20000));
        // With no stored duration, both values take the single widget's 20000.
        Utils.RecalculatePageDurationAndOverride(page);
        Assert.Equal((20000L, 20000L), (page.Duration.Value, page.CalculatedDuration.Value));

        page.Duration = 30000;
        // A user value of 30000 survives as long as the widgets still compute to 20000.
        Utils.RecalculatePageDurationAndOverride(page);
        Assert.Equal(30000, page.Duration);

        page.Page.Widgets.Add(Widget(25000));
        // Adding a 25000 widget changes the computed value, so the stored 30000 is replaced by
        // 25000.
        Utils.RecalculatePageDurationAndOverride(page);
        Assert.Equal((25000L, 25000L), (page.Duration.Value, page.CalculatedDuration.Value));

        page.Rules = "DURATION";
        page.Duration = 60000;
        page.Page.Widgets.Clear();
        page.Page.Widgets.Add(Widget(40000));
        // Under DURATION the stored 60000 is kept, while the computed value follows the new 40000
        // widget.
        Utils.RecalculatePageDurationAndOverride(page);
        Assert.Equal((60000L, 40000L), (page.Duration.Value, page.CalculatedDuration.Value));
    }

    [Fact]
    public void ProgramTotal_AiPicturePage_IsTheSameOnEveryCall()
    {
        // Null rules and repeat 0 on an AI picture page: the total comes from the stored 600000,
        // not from the 5000 widget.
        var page = Page(null, 0, 600000, Widget(5000));
        page.IsAiBeautifyPictureMode = true;
        var program = new PlayListData { SceneItems = { page } };

        Assert.Equal(600000, Utils.GetTotalDurationByPlayListData(program));
        Assert.Equal(600000, Utils.GetTotalDurationByPlayListData(program));

        page.RepeatCount = 3;
        // Repeat 3 multiplies the stored value: 3 × 600000 = 1800000, the same on every call.
        Assert.Equal(1800000, Utils.GetTotalDurationByPlayListData(program));
        Assert.Equal(1800000, Utils.GetTotalDurationByPlayListData(program));
    }

    [Fact]
    public void NormalizePageSwitchRemainDuration_TurnsSecondsIntoMs_InMetadataReadFromJson()
    {
        var widget = Widget(10000, 1, MediaTypeEnum.RICH_TEXT);
        // Metadata is a raw JObject here, as when read from JSON, not a RichTextInfo.
        widget.Metadata = JObject.Parse("{\"content\":{\"displayStyle\":{\"type\":\"PAGE_SWITCH\",\"pageSwitchAttributes\":{\"remainDuration\":5}}}}");
        var program = new PlayListData { SceneItems = { Page("TIMES", 1, null, widget) } };

        Utils.NormalizeWidgetPageSwitchRemainDuration(program);
        Utils.NormalizeWidgetPageSwitchRemainDuration(program);

        // The 5 seconds becomes 5000 ms only once, even after two normalizing calls.
        Assert.Equal(5000, widget.GetMetadata<RichTextInfo>().Content.DisplayStyle.PageSwitchAttributes.RemainDuration);
    }
}
