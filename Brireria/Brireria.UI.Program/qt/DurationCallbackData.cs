/*
 * Holds a duration report read from JSON: the numeric duration, the id it belongs to and an
 * integer type code.
 */
using System;

namespace Brireria.UI.Program.qt
{
    public class DurationCallbackData
    {
        [Newtonsoft.Json.JsonProperty("duration")]
        public long Duration { get; set; }

        [Newtonsoft.Json.JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("type")]
        public int Type { get; set; }
    }
}
