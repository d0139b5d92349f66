/*
 * Calls the digital clock panel's private format helpers by reflection and checks their results.
 * The helpers trim separators, build the time part from the hour, minute and second switches, turn
 * a fixed clock time into Unix milliseconds, and join the date, week and time parts into the
 * widget's Regular format.
 */
using System.Reflection;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Program.ViewModel.RightProperty.DigitalClock;
using Xunit;

namespace Brireria.Tests.UIProgram;

/// <summary>
/// The digital clock panel's format rules (DigitalClockPropertBaseViewModel): the separators left
/// by a removed part, the time part as the hour/minute/second boxes set it, and the fixed clock
/// time. Pushing the format to the preview and saving are traced.
/// </summary>
public class DigitalClockFormatTests
{
    /// <summary>
    /// A single lookup finds static and instance methods; null is passed as the target for the
    /// static ones.
    /// </summary>
    private static object? Call(object? target, string name, params object[] args) =>
        typeof(DigitalClockPropertBaseViewModel).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!.Invoke(target, args);

    [Fact]
    public void ClockFormat_TrimsSeparators_DropsTheHourInBothModes_AndReadsCustomTime()
    {
        // The leading slash, the doubled slash and the trailing colon go. In the next case the
        // character between 年 and $dd is dropped, while the ones after $yyyy and $dd stay.
        Assert.Equal("$MM/$dd", Call(null, "TrimRegular", "/$MM//$dd:"));
        Assert.Equal("$yyyy年$dd日", Call(null, "TrimRegular", "$yyyy年月$dd日"));

        var panel = new DigitalClockPropertBaseViewModel { IsMinuteChecked = true, IsSecondChecked = true };
        // With the hour off, the hour token is removed whether it is written $hh or $HH.
        Assert.Equal("$mm:$ss", Call(panel, "GetTimeRegular", "$hh:$mm:$ss"));
        Assert.Equal("$mm:$ss", Call(panel, "GetTimeRegular", "$HH:$mm:$ss"));
        panel.IsHourChecked = true;
        panel.Is24HChecked = true;
        // With the hour and 24H both on, $hh is rewritten to $HH.
        Assert.Equal("$HH:$mm:$ss", Call(panel, "GetTimeRegular", "$hh:$mm:$ss"));

        var date = new DateTime(2026, 3, 1);
        // The time is read as local time on the given date. An out-of-range hour such as 25 gives
        // 0.
        Assert.Equal(new DateTimeOffset(new DateTime(2026, 3, 1, 8, 30, 5, DateTimeKind.Local)).ToUnixTimeMilliseconds(),
            Call(null, "GetCustomClockTimeMs", date, "08:30:05"));
        Assert.Equal(0L, Call(null, "GetCustomClockTimeMs", date, "25:00:00"));
    }

    [Fact]
    public void ClockFormat_PutsOneSeparatorBetweenThePartsThatAreOn()
    {
        var panel = new DigitalClockPropertBaseViewModel
        {
            DigitalClockInfo = new(), IsSingleRowChecked = true,
            DateIsEnable = true, IsYearChecked = true, IsMonthChecked = true, IsDayChecked = true,
            TimeIsEnable = true, IsHourChecked = true, Is24HChecked = true, IsMinuteChecked = true,
            SelectedDateRegular = new MemberValue { Svalue = "$yyyy/$MM/$dd" }, SelectedTimeRegular = new MemberValue { Svalue = "$HH:$mm" },
        };

        Call(panel, "UpdateRegular");
        // &#160; is the HTML non-breaking-space entity, placed once between the date part and the
        // time part in single-row mode.
        Assert.Equal("$yyyy/$MM/$dd&#160;$HH:$mm", panel.DigitalClockInfo!.Regular);
        (panel.WeekIsEnable, panel.TimeIsEnable) = (true, false);
        Call(panel, "UpdateRegular");
        // With week on and time off, the week token $E takes the time part's place after the
        // separator.
        Assert.Equal("$yyyy/$MM/$dd&#160;$E", panel.DigitalClockInfo.Regular);
    }
}
