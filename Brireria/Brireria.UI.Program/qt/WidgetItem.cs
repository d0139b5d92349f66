/*
 * Holds two JSON shapes: a widget reference by type and uuid, and a drag result that gives a
 * widget id with its layout at press and at release.
 */
using System;

namespace Brireria.UI.Program.qt
{
    public class WidgetItem
    {
        [Newtonsoft.Json.JsonProperty("type")]
        public string Type { get; set; }

        [Newtonsoft.Json.JsonProperty("uuid")]
        public string Uuid { get; set; }
    }

    public class DragInfoChangedResult
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("pressed")]
        public WidgetLayout Pressed { get; set; }

        [Newtonsoft.Json.JsonProperty("released")]
        public WidgetLayout Released { get; set; }
    }
}
