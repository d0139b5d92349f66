using AiServiceStandIn;
using Brireria.Base.Network.Http;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia;
using Config;
using Xunit;

namespace Brireria.Tests.UIProgram;

/// <summary>
/// The weather panel's city search: the request WeatherPropertyControlViewModel sends (its URL,
/// NetHttpClient) against the weather service stand-in. Filling the bound CityStringList runs on
/// the WPF dispatcher and is traced.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class WeatherCitySearchTests : IAsyncLifetime
{
    private StandInAiService _service = null!;

    public async Task InitializeAsync()
    {
        _service = await StandInAiService.StartAsync(port: 0);
        Environment.SetEnvironmentVariable(CommonUrl.WeatherUrlVariable, _service.BaseUrl);
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable(CommonUrl.WeatherUrlVariable, null);
        await _service.DisposeAsync();
    }

    private static async Task<List<WeatherCityMatchItem>?> Search(string cityName)
    {
        var reply = new TaskCompletionSource<HttpResponseData<CityProperty.WeatherCityResponse>>();
        string language = CommonAppConfig.AppCurrentLanguage.ToString();
        await new NetHttpClient(new System.Net.Http.HttpClient()).GetAsync<CityProperty.WeatherCityResponse>(
            new UrlModel().WeatherUrlModel.WeatherCityList + $"?location={Uri.EscapeDataString(cityName)}&lang={language}&number=50",
            new Dictionary<string, string>(), null, null, reply.SetResult);
        return (await reply.Task).Data?.CityList;
    }

    [Fact]
    public async Task CitySearch_FindsBothMatches_ThenNoneForUnknownName()
    {
        var matches = await Search("朝阳");
        Assert.Equal(["101010300", "101071201"], matches!.Select(c => c.CityCode));
        Assert.Equal("朝阳, 北京, 中国", matches[0].CityString);

        Assert.Empty((await Search("火星 & 月球"))!);
    }
}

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
