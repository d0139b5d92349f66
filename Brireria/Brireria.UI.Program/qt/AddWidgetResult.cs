/*
 * JSON shape of the preview callback for widgets dropped into a region, read by Newtonsoft.Json
 * under the camel-case names in the attributes.
 */
using Newtonsoft.Json;

namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 预览回调：控件拖进区域（ParentUuid 为区域，区域不存在时按 Layout 新建）
    /// </summary>
    public class AddWidgetResult
    {
        [JsonProperty("parentUuid")]
        public string ParentUuid { get; set; }

        [JsonProperty("layout")]
        public WidgetLayout Layout { get; set; }

        /// <summary>
        /// Starts empty, so a payload without a widgets key leaves an empty list.
        /// </summary>
        [JsonProperty("widgets")]
        public List<AddWidgetItem> WidgetList { get; set; } = new List<AddWidgetItem>();
    }

    public class AddWidgetItem
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }
    }
}
