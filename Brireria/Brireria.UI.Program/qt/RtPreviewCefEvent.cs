/*
 * JSON shape of one callback from the HTML editor, read by Newtonsoft.Json; Success and ErrorCode
 * are nullable, so a missing key stays null instead of false or 0.
 */
using Newtonsoft.Json;

namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 美化编辑器（HTML）的一条回调：请求号、事件名、是否成功、错误码
    /// </summary>
    public class RtPreviewCefEvent
    {
        [JsonProperty("requestId")]
        public string RequestId { get; set; }

        [JsonProperty("event")]
        public string Name { get; set; }

        [JsonProperty("success")]
        public bool? Success { get; set; }

        [JsonProperty("errorCode")]
        public int? ErrorCode { get; set; }
    }
}
