/*
 * Models one widget (a single media item): its source file, playback values, layout and a per-type
 * Metadata payload. Most fields map to JSON. widgetId, TemporiginalDataSource,
 * specMediaTranscodingReJson and OldLayout are not written to JSON and live only in memory.
 * GetMetadata turns the loosely typed Metadata into a concrete class on first use and stores it
 * back, so later calls and edits share one object and the next save writes the typed form.
 */
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.JsonModel;
using System;
using System.Collections.Generic;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 组件（一个媒体）
    /// </summary>
    public class WidgetData : ViewModelBase
    {
        /// <summary>
        /// Backing field for Uuid. widgetId is its text form.
        /// </summary>
        private Guid _uuid;
        /// <summary>
        /// 组件uuid
        /// </summary>
        [JsonProperty("uuid")]
        public Guid Uuid { get => _uuid; set => SetProperty(ref _uuid, value); }

        /// <summary>
        /// Backing field for the widget name, which GetMetadata also uses in its error log.
        /// </summary>
        private string _name;
        /// <summary>
        /// 组件名称
        /// </summary>
        [JsonProperty("name")]
        public string Name { get => _name; set => SetProperty(ref _name, value); }

        /// <summary>
        /// Holds the MediaTypeEnum member name, not its number, so renaming a member changes the
        /// stored value.
        /// </summary>
        private string _type;
        /// <summary>
        /// 媒体类型，MediaTypeEnum 的成员名
        /// </summary>
        [JsonProperty("type")]
        public string Type { get => _type; set => SetProperty(ref _type, value); }

        /// <summary>
        /// Stays separate from Type, so the type before conversion is kept.
        /// </summary>
        private string _originalType;
        /// <summary>
        /// 转换前的媒体类型（如由彩字生成的图片组为 COLORFUL_TEXT）
        /// </summary>
        [JsonProperty("originalType")]
        public string OriginalType { get => _originalType; set => SetProperty(ref _originalType, value); }

        /// <summary>
        /// Not nullable, so a JSON value without duration reads as 0.
        /// </summary>
        private long _duration;
        /// <summary>
        /// 播放时长（毫秒）
        /// </summary>
        [JsonProperty("duration")]
        public long Duration { get => _duration; set => SetProperty(ref _duration, value); }

        /// <summary>
        /// Nullable, unlike SceneData.RepeatCount, so an unset count (null) differs from 0.
        /// </summary>
        private int? _repeatCount;
        /// <summary>
        /// 播放次数
        /// </summary>
        [JsonProperty("repeatCount")]
        public int? RepeatCount { get => _repeatCount; set => SetProperty(ref _repeatCount, value); }

        /// <summary>
        /// Path of the local source file.
        /// </summary>
        private string _originalDataSource;
        /// <summary>
        /// 本地源文件路径
        /// </summary>
        [JsonProperty("originalDataSource")]
        public string OriginalDataSource { get => _originalDataSource; set => SetProperty(ref _originalDataSource, value); }

        /// <summary>
        /// Nullable, so null means the size is not known.
        /// </summary>
        private long? _fileSize;
        /// <summary>
        /// 源文件大小（字节）
        /// </summary>
        [JsonProperty("fileSize")]
        public long? FileSize { get => _fileSize; set => SetProperty(ref _fileSize, value); }

        /// <summary>
        /// Typed as object. Read from JSON it holds whatever Newtonsoft built for the value (for
        /// example a JObject), until GetMetadata replaces it with a typed instance.
        /// </summary>
        private object _metadata;
        /// <summary>
        /// 媒体类型自己的数据：类型化对象，或读自 JSON 的原始内容
        /// </summary>
        [JsonProperty("metadata")]
        public object Metadata { get => _metadata; set => SetProperty(ref _metadata, value); }

        /// <summary>
        /// 组件id（发布时编号）
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// 组件的标识（uuid 文本），本地文件按它命名
        /// </summary>
        [JsonIgnore]
        public string widgetId => Uuid.ToString();

        /// <summary>
        /// 下发文件名（md5 + 扩展名）
        /// </summary>
        [JsonProperty("dataSource")]
        public string DataSource { get; set; }

        /// <summary>
        /// 转码后的下发文件名，转码成功后成为 DataSource
        /// </summary>
        [JsonIgnore]
        public string TemporiginalDataSource { get; set; }

        /// <summary>
        /// 转码参数
        /// </summary>
        [JsonIgnore]
        public SpecMediaTranscodingReJson specMediaTranscodingReJson { get; set; }

        /// <summary>
        /// 预览图路径
        /// </summary>
        [JsonProperty("showPic")]
        public string ShowPic { get; set; }

        /// <summary>
        /// Position and size, created empty so the value is never null on a new widget.
        /// </summary>
        [JsonProperty("layout")]
        public Layout Layout { get; set; } = new Layout();

        /// <summary>
        /// Border and background, created empty.
        /// </summary>
        [JsonProperty("border")]
        public Border Border { get; set; } = new Border();

        /// <summary>
        /// Stacking order within the block.
        /// </summary>
        [JsonProperty("zOrder")]
        public int ZOrder { get; set; }

        /// <summary>
        /// 背景音乐组文件名
        /// </summary>
        [JsonProperty("audioGroup")]
        public string AudioGroup { get; set; }

        /// <summary>
        /// Defaults to true when enable is missing from the JSON.
        /// </summary>
        [JsonProperty("enable")]
        public bool Enable { get; set; } = true;

        /// <summary>
        /// Background colour text, stored as-is.
        /// </summary>
        [JsonProperty("backgroundColor")]
        public string BackgroundColor { get; set; }

        /// <summary>
        /// Background image, stored as-is.
        /// </summary>
        [JsonProperty("backgroundDrawable")]
        public string BackgroundDrawable { get; set; }

        /// <summary>
        /// Background music, stored as-is.
        /// </summary>
        [JsonProperty("backgroundMusic")]
        public string BackgroundMusic { get; set; }

        /// <summary>
        /// 显示比例：DisplayRatioEnum 的名字
        /// </summary>
        [JsonProperty("displayRatio")]
        public string DisplayRatio { get; set; }

        /// <summary>
        /// No initializer, so it is null unless set or read from JSON.
        /// </summary>
        [JsonProperty("outAnimation")]
        public OutAnimation OutAnimation { get; set; }

        /// <summary>
        /// 出播时间段
        /// </summary>
        [JsonProperty("constraints")]
        public List<Constraints> Constraints { get; set; }

        /// <summary>
        /// 长屏折叠
        /// </summary>
        [JsonProperty("fold")]
        public FoldModel Fold { get; set; }

        /// <summary>
        /// 单行文本
        /// </summary>
        [JsonProperty("singleLine")]
        public bool singleLine { get; set; }

        /// <summary>
        /// 替换素材后的真实类型（如 "video"）
        /// </summary>
        [JsonProperty("realType")]
        public string RealType { get; set; }

        /// <summary>
        /// 上次拖放结束时的宽高，用来判断只是移动还是改了大小；只在本地使用
        /// </summary>
        [JsonIgnore]
        public Layout OldLayout { get; set; } = new Layout();

        /// <summary>
        /// 视频切分后的片段，非空时代替源视频下发
        /// </summary>
        [JsonProperty("segments")]
        public List<VideoSegment> Segments { get; set; }

        /// <summary>
        /// 是否为 AI 生成的素材
        /// </summary>
        [JsonProperty("aiGenerated")]
        public bool AiGenerated { get; set; }

        /// <summary>
        /// 视频播放旋转角度
        /// </summary>
        [JsonProperty("rotationAngle")]
        public int RotationAngle { get; set; }

        /// <summary>
        /// 取类型化的 Metadata。非 T 时按 JSON 转成 T 并存回 Metadata，之后每次返回同一实例，
        /// 调用方对它的修改留在组件上。无数据或转换失败时返回 null。
        /// </summary>
        public T GetMetadata<T>() where T : class
        {
            // An object that is already T (or a subclass) is returned as-is, with no copy and no
            // write.
            if (Metadata is T typed)
            {
                return typed;
            }
            // Null Metadata gives null, with nothing logged.
            if (Metadata == null)
            {
                return null;
            }
            try
            {
                // A string is parsed directly as JSON. Any other object is first serialized, then
                // parsed as T. For example, a JObject read from the file becomes the requested
                // class through this round trip.
                typed = JsonConvert.DeserializeObject<T>(Metadata as string ?? JsonConvert.SerializeObject(Metadata));
                // Stores the typed result back in place of the original form. If the JSON was the
                // literal null, Metadata becomes null.
                Metadata = typed;
                return typed;
            }
            catch (Exception ex)
            {
                // On failure Metadata is left unchanged, so the next call tries the conversion
                // again.
                NLogHelper.LogError(LogModuleType.Program, $"组件 {Name} 的 Metadata 转换为 {typeof(T).Name} 失败", ex);
                // Callers get null both on failure and when there is no data, so they cannot tell
                // the two apart.
                return null;
            }
        }
    }
}
