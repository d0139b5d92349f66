/*
 * Checks three program-model rules on in-memory objects, with no store. It covers how
 * GetOwnFileSize totals a program, how InterruptData.InitData sets or copies its settings and
 * keeps its mode flags in step with SpotsType, and when a page counts as blank.
 */
using System.IO;
using Brireria.Core.Program.Model.Data;
using Xunit;

namespace Brireria.Tests.Program;

/// <summary>
/// Program models: own file size, insert-play settings, blank pages.
/// </summary>
public class ModelTests
{
    [Fact]
    public void GetOwnFileSize_AddsBaseDeclaredOrMeasuredSizesAndPerWidgetOverhead()
    {
        // A real 700-byte file whose widget declares no FileSize, so its size can only be measured
        // from disk.
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[700]);
        try
        {
            var page = new PageData();
            page.Widgets.Add(new WidgetData { OriginalDataSource = "a.mp4", FileSize = 2000 });
            page.Widgets.Add(new WidgetData { OriginalDataSource = file });
            page.Widgets.Add(new WidgetData { OriginalDataSource = "missing.png" });
            page.Widgets.Add(new WidgetData { OriginalDataSource = "" });
            page.WidgetContainers.Add(new WidgetContainerData { Contents = new Contents { Widgets = { new WidgetData { OriginalDataSource = "a.mp4", FileSize = 2000 } } } });
            var program = new PlayListData { SceneItems = { new SceneData { Page = page } } };

            // Traced: 5120 base, plus 2000 declared by the first a.mp4 widget, plus 700 measured
            // for the temp file, plus 1024 for each of the five widgets. The missing and empty
            // sources and the container's second a.mp4 widget add only that overhead.
            Assert.Equal(5120 + 2000 + 700 + 5 * 1024, program.GetOwnFileSize(program));
            Assert.Equal(5120, new PlayListData().GetOwnFileSize(new PlayListData()));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void InterruptInitData_SetsDefaults_OrCopiesTypeAndStatusWithTheirFlags()
    {
        var fresh = new InterruptData();
        fresh.InitData();
        Assert.Equal((SpotsType.IMMEDIATELY, true, false, 600L, "#00000000", NormalProgramStatus.NORMAL),
            (fresh.SpotsType, fresh.IsImmediateMode, fresh.IsDelayMode, fresh.PlayTime, fresh.SenceBackgroundColor, fresh.NormalProgramStatus));

        var source = new InterruptData { SpotsType = SpotsType.DELAYED, NormalProgramStatus = NormalProgramStatus.PAUSE, PlayTime = 90, DelayTime = 30 };
        var copy = new InterruptData();
        // The copy takes type and status from the source and derives the flags from them: DELAYED
        // turns on only IsDelayMode, and PAUSE turns on IsPauseNomalSolution.
        copy.InitData(source);
        Assert.Equal((SpotsType.DELAYED, false, true, false, true, NormalProgramStatus.PAUSE, 90L),
            (copy.SpotsType, copy.IsImmediateMode, copy.IsDelayMode, copy.IsTimingMode, copy.IsPauseNomalSolution, copy.NormalProgramStatus, copy.PlayTime));

        // The flags also drive the type back: with timing on and delay off, SpotsType reads
        // TIMING.
        copy.IsTimingMode = true;
        copy.IsDelayMode = false;
        Assert.Equal(SpotsType.TIMING, copy.SpotsType);
    }

    [Fact]
    public void IsExistsBlankPage_TrueWithoutContainersOrWithAnEmptyOne()
    {
        var page = new PageData();
        Assert.True(page.IsExistsBlankPage);

        page.WidgetContainers.Add(new WidgetContainerData { Contents = new Contents { Widgets = { new WidgetData() } } });
        Assert.False(page.IsExistsBlankPage);

        // One container with no widgets makes the page blank again, even beside a filled one.
        page.WidgetContainers.Add(new WidgetContainerData { Contents = new Contents() });
        Assert.True(page.IsExistsBlankPage);
    }
}
