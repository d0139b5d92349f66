/*
 * Creates WidgetData for items dropped on the canvas and keeps each one in a process-wide
 * dictionary keyed by its Uuid string, where GetWidgetData finds it later. Library files become
 * widgets built from the file. Component-tab items are mapped to a protocol type through
 * WidgetTypes and get a new Uuid, default duration and repeat count; text types also get a
 * one-line rich-text body. UpdateMetaData later caps text font sizes to a layout's height.
 */
using System.Collections.Concurrent;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.DigitalClockMedia;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.Models.JsonModel.Table;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 拖到画布上的组件数据：按拖动项创建并登记，按 Uuid 取回
    /// </summary>
    public class WidgetDataManager
    {
        /// <summary>
        /// Lazy creates the single instance once; nothing in this class removes entries from the
        /// dictionary.
        /// </summary>
        private static readonly Lazy<WidgetDataManager> _instance = new Lazy<WidgetDataManager>(() => new WidgetDataManager());

        private readonly ConcurrentDictionary<string, WidgetData> _widgets = new ConcurrentDictionary<string, WidgetData>();

        public static WidgetDataManager Instance => _instance.Value;

        /// <summary>组件页签的组件在协议中的类型</summary>
        private static readonly Dictionary<MediaType, MediaTypeEnum> WidgetTypes = new Dictionary<MediaType, MediaTypeEnum>
        {
            [MediaType.Text] = MediaTypeEnum.ARCH_TEXT,
            [MediaType.TextLink] = MediaTypeEnum.ARCH_TEXT,
            [MediaType.TextQueue] = MediaTypeEnum.ARCH_TEXT,
            [MediaType.ColorfulText] = MediaTypeEnum.COLORFUL_TEXT,
            [MediaType.DigitalClock] = MediaTypeEnum.DIGITAL_CLOCK,
            [MediaType.AnalogClock] = MediaTypeEnum.ANALOG_CLOCK,
            [MediaType.CountDown] = MediaTypeEnum.COUNT_DOWNER,
            [MediaType.Weather] = MediaTypeEnum.SIMPLE_WEATHER,
            [MediaType.Table] = MediaTypeEnum.TABLE,
            [MediaType.Html] = MediaTypeEnum.HTML,
        };

        /// <summary>
        /// 媒体库文件拖到画布：按文件建组件
        /// </summary>
        public WidgetData CreateWidgetData(DragWidgetItem<WidgetMediaStore> item)
        {
            // A null item or item data returns null and registers nothing.
            if (item?.ItemData == null)
            {
                return null;
            }
            var widget = WidgetDataOperationHelper.GetInstance().InitWidgetDataByFilePath(item.ItemData);
            // Replaces whatever Uuid the helper set, so every drop registers a separate widget.
            widget.Uuid = Guid.NewGuid();
            return Register(widget);
        }

        /// <summary>
        /// 组件页签的组件拖到画布：minSide 为画布短边，height 为组件高度（文字字号取其一半，不超过短边的十分之一，至少 1）
        /// </summary>
        public WidgetData CreateWidgetData(DragWidgetItem<DragItemData> item, int minSide, ProgramType programType, int height)
        {
            // Media types with no WidgetTypes entry return null and register nothing.
            if (item?.ItemData == null || !WidgetTypes.TryGetValue(item.ItemData.MediaType, out var type))
            {
                return null;
            }
            var widget = new WidgetData
            {
                Uuid = Guid.NewGuid(),
                Name = item.ItemData.Name,
                Type = type.ToString(),
                Duration = 10000,
                RepeatCount = 1,
            };
            // Both text types get a rich-text body holding one attribute and one line.
            if (type == MediaTypeEnum.ARCH_TEXT || type == MediaTypeEnum.COLORFUL_TEXT)
            {
                // 跑马灯类文字与交通屏文字为单行
                widget.singleLine = item.ItemData.MediaType != MediaType.Text || programType == ProgramType.JtProgram;
                var attribute = new TextAttribute { HorizontalAlignment = "LEFT", VertialAlignment = "TOP", TextInfo = new TextStyleInfo() };
                // Half the widget height, capped at a tenth of the short side, at least 1. Height
                // 200, minSide 1080 gives 100; height 300 gives 108; height 1 gives 0, raised to
                // 1.
                attribute.TextInfo.Font.Size = Math.Max(1, Math.Min(height / 2, Math.Max(minSide / 10, 1)));
                var info = new RichTextInfo();
                info.Content.TextAttributes.Add(attribute);
                // The single segment shows the item's name and is tied to the attribute through
                // its Key.
                info.Content.Lines.Add(new Line { Segs = { new Seg { Content = item.ItemData.Name, AttributeKey = attribute.Key } } });
                // Metadata set here is kept, because the fallback below only fills metadata that
                // is still null: DigitalClock for clocks, WeatherMediaInfo for weather, null
                // otherwise.
                widget.Metadata = info;
            }
            // 时钟、天气的属性面板按元数据加载：新组件带默认元数据
            widget.Metadata ??= type switch
            {
                MediaTypeEnum.DIGITAL_CLOCK => new DigitalClock(),
                MediaTypeEnum.SIMPLE_WEATHER => new WeatherMediaInfo(),
                _ => null,
            };
            return Register(widget);
        }

        public WidgetData GetWidgetData(string uuid)
        {
            // The null check avoids passing a null key, which ConcurrentDictionary rejects with an
            // exception.
            return uuid != null && _widgets.TryGetValue(uuid, out var widget) ? widget : null;
        }

        /// <summary>
        /// 组件放进区域后：文字的字号不超过区域的高度（像素）
        /// </summary>
        public void UpdateMetaData(WidgetData widget, Layout layout)
        {
            // A null layout gives 0, which makes the method return without changes.
            int height = (int)(layout?.heightNum ?? 0);
            // Compares the stored Type string against the enum names used when the widget was
            // created.
            bool isText = widget?.Type == nameof(MediaTypeEnum.ARCH_TEXT) || widget?.Type == nameof(MediaTypeEnum.COLORFUL_TEXT);
            // Non-text widgets, missing metadata and non-positive heights are left alone.
            var info = !isText || widget.Metadata == null || height <= 0 ? null : widget.GetMetadata<RichTextInfo>();
            if (info == null)
            {
                return;
            }
            // Sizes only go down: with height 40, sizes 60 and 30 become 40 and 30.
            foreach (var font in info.Content.TextAttributes.Select(a => a.TextInfo?.Font).Where(f => f != null && f.Size > height))
            {
                font.Size = height;
            }
        }

        /// <summary>
        /// 新组件的默认尺寸：跑马灯类文字占满宽、高为画布的五分之一，其余为画布的一半
        /// </summary>
        public (int, int) GetWidgetWidthAndHeight(MediaType mediaType, int width, int height)
        {
            // On 1920×1080, TextLink or TextQueue gives (1920, 216) and anything else gives (960,
            // 540); height 4 gives a band height of 1 rather than 0.
            return mediaType == MediaType.TextLink || mediaType == MediaType.TextQueue
                ? (width, Math.Max(1, height / 5))
                : (width / 2, height / 2);
        }

        private WidgetData Register(WidgetData widget)
        {
            // The indexer overwrites any earlier widget with the same Uuid instead of throwing.
            _widgets[widget.Uuid.ToString()] = widget;
            return widget;
        }
    }
}
