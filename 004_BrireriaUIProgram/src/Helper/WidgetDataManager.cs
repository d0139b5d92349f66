using System.Collections.Concurrent;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Program.Models;
using Newtonsoft.Json.Linq;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 拖到画布上的组件数据：按拖动项创建并登记，按 Uuid 取回
    /// </summary>
    public class WidgetDataManager
    {
        private static readonly Lazy<WidgetDataManager> _instance = new Lazy<WidgetDataManager>(() => new WidgetDataManager());

        private readonly ConcurrentDictionary<string, WidgetData> _widgets = new ConcurrentDictionary<string, WidgetData>();

        public static WidgetDataManager Instance => _instance.Value;

        /// <summary>组件页签的组件在协议中的类型</summary>
        private static readonly Dictionary<MediaType, MediaTypeEnum> WidgetTypes = new Dictionary<MediaType, MediaTypeEnum>
        {
            [MediaType.Text] = MediaTypeEnum.RICH_TEXT,
            [MediaType.TextLink] = MediaTypeEnum.RICH_TEXT,
            [MediaType.TextQueue] = MediaTypeEnum.RICH_TEXT,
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
            if (item?.ItemData == null)
            {
                return null;
            }
            var widget = WidgetDataOperationHelper.GetInstance().InitWidgetDataByFilePath(item.ItemData);
            widget.Uuid = Guid.NewGuid();
            return Register(widget);
        }

        /// <summary>
        /// 组件页签的组件拖到画布：minSide 为画布短边，height 为组件高度（文字字号取其一半，不超过短边的十分之一）
        /// </summary>
        public WidgetData CreateWidgetData(DragWidgetItem<DragItemData> item, int minSide, ProgramType programType, int height)
        {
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
            if (type == MediaTypeEnum.RICH_TEXT || type == MediaTypeEnum.COLORFUL_TEXT)
            {
                widget.Metadata = new JObject
                {
                    ["text"] = item.ItemData.Name,
                    ["fontSize"] = Math.Max(1, Math.Min(height / 2, Math.Max(minSide / 10, 1))),
                    ["singleLine"] = item.ItemData.MediaType != MediaType.Text || programType == ProgramType.JtProgram,
                };
            }
            return Register(widget);
        }

        public WidgetData GetWidgetData(string uuid)
        {
            return uuid != null && _widgets.TryGetValue(uuid, out var widget) ? widget : null;
        }

        /// <summary>
        /// 组件所在区域变化后，元数据里的宽高随区域（像素）更新
        /// </summary>
        public void UpdateMetaData(WidgetData widget, Layout layout)
        {
            if (widget?.Metadata is not JObject metadata || layout == null)
            {
                return;
            }
            if (metadata["width"] != null)
            {
                metadata["width"] = (int)layout.widthNum;
            }
            if (metadata["height"] != null)
            {
                metadata["height"] = (int)layout.heightNum;
            }
        }

        /// <summary>
        /// 新组件的默认尺寸：跑马灯类文字占满宽、高为画布的五分之一，其余为画布的一半
        /// </summary>
        public (int, int) GetWidgetWidthAndHeight(MediaType mediaType, int width, int height)
        {
            return mediaType == MediaType.TextLink || mediaType == MediaType.TextQueue
                ? (width, Math.Max(1, height / 5))
                : (width / 2, height / 2);
        }

        private WidgetData Register(WidgetData widget)
        {
            _widgets[widget.Uuid.ToString()] = widget;
            return widget;
        }
    }
}
