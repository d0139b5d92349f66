/*
 * Checks StringHelper's version compare, system version formatting and IP mending, and
 * RegexHelper's match and replace, through fixed inputs and their expected outputs.
 */
using Brireria.Base.Utils.Helper;
using Xunit;

namespace Brireria.Tests.UtilsHelper;

/// <summary>
/// The string rules that device upgrades and settings rest on: version comparison, formatting the
/// device's system version, mending typed IP addresses, and the timed regex helpers.
/// </summary>
public class StringHelperTests
{
    [Fact]
    public void IsVersionGreater_ComparesMajorMinorPatchAsNumbers()
    {
        // Segments compare as numbers, so 10 beats 9 even though "10" sorts before "9" as text.
        Assert.True("2.10.0".IsVersionGreater("2.9.15"));
        Assert.True("1.0.3.8".IsVersionGreater("1.0.2.9"));
        Assert.False("2.9.15".IsVersionGreater("2.10.0"));
        Assert.False("1.0.3.8".IsVersionGreater("1.0.3.2"));
        // A two-part version, an empty one and one with a non-numeric part are not reported
        // greater here.
        Assert.False("1.0".IsVersionGreater("0.9.9"));
        Assert.False("".IsVersionGreater("1.0.0"));
        Assert.False("1.6.beta".IsVersionGreater("1.6.0"));
    }

    [Fact]
    public void FormatSystemVersion_TurnsCnVersionIntoDottedNumbers()
    {
        Assert.Equal("1.0.3.8.2.1022",
            StringHelper.FormatSystemVersion("010009V010003A308P02CN1022241020140101000000000000"));
        Assert.Equal("1.0.3.8.2.1022.CTM1.2",
            StringHelper.FormatSystemVersion("010009V010003A308P02CN1022241020140101000000000000CTM0102"));
        // Input without the CN layout comes back unchanged, and null gives null.
        Assert.Equal("V1.2.3", StringHelper.FormatSystemVersion("V1.2.3"));
        Assert.Null(StringHelper.FormatSystemVersion(null));
    }

    [Fact]
    public void FixIPAddressEmptySegments_FillsEmptyAndMissingSegmentsWithZero()
    {
        Assert.Equal("192.168.0.10", StringHelper.FixIPAddressEmptySegments("192.168..10"));
        // Missing segments are added as 0 up to four, and spaces around segments are dropped.
        Assert.Equal("10.0.0.0", StringHelper.FixIPAddressEmptySegments("10. "));
        Assert.Equal("172.16.1.2", StringHelper.FixIPAddressEmptySegments(" 172 .16.1.2"));
        Assert.Equal("", StringHelper.FixIPAddressEmptySegments(""));
    }

    [Fact]
    public void RegexHelper_MatchesAndReplaces_AndABadPatternFailsSafely()
    {
        Assert.True(RegexHelper.IsTryMatch("192.168.1.10", @"^(\d{1,3}\.){3}\d{1,3}$"));
        Assert.False(RegexHelper.IsTryMatch("192.168.1", @"^(\d{1,3}\.){3}\d{1,3}$"));
        Assert.Equal("Program_2024_01", RegexHelper.TryReplace("Program 2024/01", @"[\s/]", "_"));

        // An invalid pattern gives no match and leaves the text unreplaced instead of throwing.
        Assert.False(RegexHelper.IsTryMatch("Program(1)", "("));
        Assert.Equal("Program(1)", RegexHelper.TryReplace("Program(1)", "(", "_"));
    }
}
