/*
 * Maps a JSON rectangle with keys "id", "x", "y", "w", "h" and "drag" onto float properties. The
 * *Num properties round each coordinate up to a whole number.
 */
using Newtonsoft.Json;
using System;

namespace Brireria.UI.Program.qt
{
    public class PreviewWidgetRect
    {
        [JsonProperty("id")]
        public string id { get; set; }
        [JsonProperty("x")]
        public float x { get; set; }
        [JsonProperty("y")]
        public float y { get; set; }
        [JsonProperty("w")]
        public float width { get; set; }
        [JsonProperty("h")]
        public float height { get; set; }
        [JsonProperty("drag")]
        public bool isDrag { get; set; }
        /// <summary>
        /// Math.Ceiling rounds toward positive infinity: 10.2 becomes 11 and -1.5 becomes -1.
        /// </summary>
        public double xNum => Math.Ceiling(x);
        public double yNum => Math.Ceiling(y);
        public double widthNum => Math.Ceiling(width);
        public double heightNum => Math.Ceiling(height);
    }
}
