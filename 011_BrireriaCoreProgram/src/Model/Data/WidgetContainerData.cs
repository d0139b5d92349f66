using Newtonsoft.Json;
using Brireria.Base.Uitls.Models;
using System;
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 区块（组件组）：Contents 里的组件依次播放
    /// </summary>
    public class WidgetContainerData : ViewModelBase
    {
        private Guid _uuid;
        /// <summary>
        /// 区块uuid
        /// </summary>
        [JsonProperty("uuid")]
        public Guid Uuid { get => _uuid; set => SetProperty(ref _uuid, value); }

        private SceneContent _contents = new SceneContent();
        /// <summary>
        /// 区块内容
        /// </summary>
        [JsonProperty("contents")]
        public SceneContent Contents { get => _contents; set => SetProperty(ref _contents, value); }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("layout")]
        public Layout Layout { get; set; } = new Layout();

        [JsonProperty("zOrder")]
        public int ZOrder { get; set; }

        [JsonProperty("enable")]
        public bool Enable { get; set; } = true;
    }

    /// <summary>
    /// 区块内容：组件列表
    /// </summary>
    public class SceneContent : ViewModelBase
    {
        private ObservableCollection<WidgetData> _widgets = new ObservableCollection<WidgetData>();
        /// <summary>
        /// 组件
        /// </summary>
        [JsonProperty("widgets")]
        public ObservableCollection<WidgetData> Widgets { get => _widgets; set => SetProperty(ref _widgets, value); }
    }
}
