using System.Collections.ObjectModel;
using Brireria.Base.Uitls.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel;

/// <summary>
/// 背景音乐列表，发布时成为 audioList{n}.json
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AudioListData
{
    /// <summary>
    /// 页面音乐列表显示其增删
    /// </summary>
    public ObservableCollection<AudioDetail> audioList { get; set; } = new ObservableCollection<AudioDetail>();

    /// <summary>
    /// 下发的音乐组文件名
    /// </summary>
    public string AudioGroup { get; set; }

    /// <summary>
    /// 播放方式：ORDER 顺序，RANDOM 随机
    /// </summary>
    public string playPolicy { get; set; } = "ORDER";

    /// <summary>
    /// 全部音乐的总时长（毫秒），由 SetDurationTime 算出
    /// </summary>
    public long durationTime { get; set; }

    public void SetDurationTime()
    {
        durationTime = audioList.Sum(x => (long)x.duration);
    }
}

/// <summary>
/// 一首背景音乐：dataSource 为音频目录下的文件名，originalDataSource 为导入时的源文件
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AudioDetail : ViewModelBase
{
    public string dataSource { get; set; }

    public string originalDataSource { get; set; }

    /// <summary>
    /// 显示的名字（导入时的文件名）
    /// </summary>
    public string name { get; set; }

    /// <summary>
    /// 时长（毫秒）
    /// </summary>
    public int duration { get; set; }

    private int _index;

    /// <summary>
    /// 在列表中的序号（从 1 起），只在本地显示
    /// </summary>
    [JsonIgnore]
    public int Index { get => _index; set => SetProperty(ref _index, value); }
}
