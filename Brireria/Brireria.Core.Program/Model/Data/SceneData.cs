/*
 * Holds one page of a program as a JSON-serializable record: its content, how it plays (rule,
 * duration, repeat count) and the fields numbered at publish time. The fields from Uuid to
 * Thumbnail are set through ViewModelBase.SetProperty, unlike the plain auto-properties below
 * them. Each JSON key comes from its JsonProperty attribute, so renaming a C# property keeps the
 * key, while editing an attribute string changes the stored format.
 */
using Newtonsoft.Json;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.JsonModel;
using System;
using System.Collections.Generic;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 节目中的一页（播放项）：页面内容与播放规则、时长、次数
    /// </summary>
    public class SceneData : ViewModelBase
    {
        /// <summary>
        /// Backing field for Uuid. PageId reads this same value, so changing Uuid also changes the
        /// page id and the thumbnail file name that the comments tie to it.
        /// </summary>
        private Guid _uuid;
        /// <summary>
        /// 页面uuid，也是缩略图文件名
        /// </summary>
        [JsonProperty("uuid")]
        public Guid Uuid { get => _uuid; set => SetProperty(ref _uuid, value); }

        /// <summary>
        /// 页面条里的页 Id（即 Uuid）
        /// </summary>
        [JsonIgnore]
        public Guid PageId => Uuid;

        /// <summary>
        /// There is no initializer, so a new page has a null Page until one is assigned.
        /// </summary>
        private PageData _page;
        /// <summary>
        /// 页面内容
        /// </summary>
        [JsonProperty("page")]
        public PageData Page { get => _page; set => SetProperty(ref _page, value); }

        /// <summary>
        /// No default is set, so a new page has a null rule, which the summary says counts as
        /// TIMES.
        /// </summary>
        private string _rules;
        /// <summary>
        /// 播放规则：TIMES | TIMES_COMPLETE（次数）或 DURATION（时长），空按 TIMES
        /// </summary>
        [JsonProperty("rules")]
        public string Rules { get => _rules; set => SetProperty(ref _rules, value); }

        /// <summary>
        /// Nullable, so a page with no entered duration (null) can be told apart from one with a
        /// duration of 0.
        /// </summary>
        private long? _duration;
        /// <summary>
        /// 页面播放时长（毫秒），时长规则下为用户输入值
        /// </summary>
        [JsonProperty("duration")]
        public long? Duration { get => _duration; set => SetProperty(ref _duration, value); }

        /// <summary>
        /// Kept apart from Duration so the computed length never overwrites the value the user
        /// typed. Both values are written to JSON.
        /// </summary>
        private long? _calculatedDuration;
        /// <summary>
        /// 按组件算出的单次时长（毫秒）
        /// </summary>
        [JsonProperty("calculatedDuration")]
        public long? CalculatedDuration { get => _calculatedDuration; set => SetProperty(ref _calculatedDuration, value); }

        /// <summary>
        /// A plain int with no initializer, so a page read from JSON without repeatCount gets 0.
        /// </summary>
        private int _repeatCount;
        /// <summary>
        /// 播放次数
        /// </summary>
        [JsonProperty("repeatCount")]
        public int RepeatCount { get => _repeatCount; set => SetProperty(ref _repeatCount, value); }

        /// <summary>
        /// Defaults to false, so pages read from JSON without this key do not take the
        /// Duration-only rule.
        /// </summary>
        private bool _isAiBeautifyPictureMode;
        /// <summary>
        /// AI 美化图片模式页：时长以 Duration 为准，不按组件重算
        /// </summary>
        [JsonProperty("isAiBeautifyPictureMode")]
        public bool IsAiBeautifyPictureMode { get => _isAiBeautifyPictureMode; set => SetProperty(ref _isAiBeautifyPictureMode, value); }

        /// <summary>
        /// Backing field for Thumbnail. It is a separate JSON key from thumbpath, and the two are
        /// set independently.
        /// </summary>
        private string _thumbnail;
        /// <summary>
        /// 缩略图文件名
        /// </summary>
        [JsonProperty("thumbnail")]
        public string Thumbnail { get => _thumbnail; set => SetProperty(ref _thumbnail, value); }

        /// <summary>
        /// 应用的模版页的设计宽高（Polotno 画布），未应用模版时为 0
        /// </summary>
        [JsonProperty("polotnoDesignWidth")]
        public int PolotnoDesignWidth { get; set; }

        /// <summary>
        /// Height that pairs with PolotnoDesignWidth. It is also 0 when no template is applied.
        /// </summary>
        [JsonProperty("polotnoDesignHeight")]
        public int PolotnoDesignHeight { get; set; }

        /// <summary>
        /// 页面id（发布时编号）
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// Page name, written as-is under the name key.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Defaults to true, so a page read from JSON without enable stays enabled.
        /// </summary>
        [JsonProperty("enable")]
        public bool Enable { get; set; } = true;

        [JsonProperty("backgroundColor")]
        public string BackgroundColor { get; set; }

        [JsonProperty("backgroundDrawable")]
        public string BackgroundDrawable { get; set; }

        [JsonProperty("backgroundMusic")]
        public string BackgroundMusic { get; set; }

        /// <summary>
        /// 背景音乐组文件名
        /// </summary>
        [JsonProperty("audioGroup")]
        public string AudioGroup { get; set; }

        /// <summary>
        /// Written under its own thumbpath key. It does not follow Thumbnail.
        /// </summary>
        [JsonProperty("thumbpath")]
        public string Thumbpath { get; set; }

        /// <summary>
        /// 出播时间段
        /// </summary>
        [JsonProperty("constraints")]
        public List<Constraints> Constraints { get; set; }

        /// <summary>
        /// 页面在节目里的序号（从 0 起）
        /// </summary>
        [JsonProperty("orderNumber")]
        public int OrderNumber { get; set; }
    }
}
