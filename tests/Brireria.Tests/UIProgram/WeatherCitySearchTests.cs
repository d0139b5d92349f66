using Brireria.Core.Program.Models.JsonModel.WeatherMedia;
using Xunit;

namespace Brireria.Tests.UIProgram;

/// <summary>
/// The weather panel's display items (ModelPropertyChanged → WeatherMediaInfo.SetRegular): the
/// default items that are selected make the format sent to the preview.
/// </summary>
public class WeatherDisplayItemsTests
{
    [Fact]
    public void WeatherItems_SelectedDefaultsMakeTheFormat()
    {
        var info = new WeatherMediaInfo();
        info.SetRegular(Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia.WeatherRTdataItems.SetWeatherDefault(false).ToList(), false);
        Assert.Equal("天气:$w 温度:$t 实时温度:$c", info.Regular);
    }
}
