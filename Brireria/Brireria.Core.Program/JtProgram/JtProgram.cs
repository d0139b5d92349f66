/*
 * Converts a playlist into the traffic-screen text protocol in two steps. ToTrafficModel builds
 * JtPage objects holding widgets with pixel positions, and ToTrafficProtocol then writes them out
 * line by line. Pictures, GIFs and three text types are supported, and any other widget stops the
 * conversion. Positions come from Layout's getters with the program's W and H as the canvas size.
 */
using Brireria.Core.Program.JtProgram.MediaWidget;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.JtProgram
{
    /// <summary>
    /// 交通屏节目转换结果
    /// </summary>
    public enum JtTranslatorCode
    {
        Success = 0,
        /// <summary>节目没有页面</summary>
        NoPage = 1,
        /// <summary>页面中有交通屏不支持的组件</summary>
        UnsupportedWidget = 2,
    }

    /// <summary>
    /// 交通屏节目：由节目数据转成交通协议文本（[all]、items=、每页 [itemN]/param= 与组件行、info=宽,高）
    /// </summary>
    public class JtProgram
    {
        /// <summary>协议行分隔符</summary>
        public const string Separator = "\r\n";

        /// <summary>
        /// W and H are the canvas size in pixels. They are used for percentage conversion and for
        /// the closing info line.
        /// </summary>
        public JtProgram(int w, int h)
        {
            W = w;
            H = h;
        }

        public int W { get; }

        public int H { get; }

        public List<JtPage> Pages { get; } = new List<JtPage>();

        /// <summary>
        /// 把节目的页面与组件转成交通屏模型；失败时 Pages 不完整，调用方应丢弃本对象
        /// </summary>
        public JtTranslatorCode ToTrafficModel(PlayListData playList)
        {
            // Clearing first makes a repeated call rebuild from scratch.
            Pages.Clear();
            // Disabled scenes are skipped. Null SceneItems, or no enabled scene, gives NoPage.
            var scenes = playList?.SceneItems?.Where(s => s.Enable).ToList();
            if (scenes == null || scenes.Count == 0)
            {
                return JtTranslatorCode.NoPage;
            }

            // The page duration is Duration, else CalculatedDuration, else 0, divided by 1000 with
            // integer truncation. For example, 2500 becomes 2.
            foreach (var scene in scenes)
            {
                // 页时长按秒写入协议
                var page = new JtPage { Duration = (scene.Duration ?? scene.CalculatedDuration ?? 0) / 1000 };
                // Widgets inside containers are collected before free widgets, and that is their
                // output order.
                var widgets = new List<(WidgetData Widget, Layout Layout)>();
                foreach (var container in scene.Page?.WidgetContainers ?? Enumerable.Empty<WidgetContainerData>())
                {
                    foreach (var widget in container.Contents?.Widgets ?? Enumerable.Empty<WidgetData>())
                    {
                        // Widgets in a container take the container's layout, or their own when
                        // the container has none.
                        widgets.Add((widget, container.Layout ?? widget.Layout));
                    }
                }
                foreach (var widget in scene.Page?.Widgets ?? Enumerable.Empty<WidgetData>())
                {
                    widgets.Add((widget, widget.Layout));
                }

                foreach (var (widget, layout) in widgets)
                {
                    var item = CreateWidget(widget);
                    if (item == null)
                    {
                        // The first unsupported widget aborts the whole conversion, and Pages
                        // keeps the pages already added.
                        return JtTranslatorCode.UnsupportedWidget;
                    }
                    // The layout is copied with the program's W and H as the screen size, so
                    // percentage values convert. For example, width "50%" with W of 192 gives 96.
                    var pixels = new Layout { x = layout?.x, y = layout?.y, width = layout?.width, height = layout?.height, screenWidth = W, screenHeight = H };
                    item.Uuid = widget.Uuid;
                    // The casts truncate fractional pixels.
                    item.X = (int)pixels.xNum;
                    item.Y = (int)pixels.yNum;
                    item.Width = (int)pixels.widthNum;
                    item.Height = (int)pixels.heightNum;
                    page.Widgets.Add(item);
                }
                Pages.Add(page);
            }
            return JtTranslatorCode.Success;
        }

        private static JtWidgetContainer CreateWidget(WidgetData widget)
        {
            // The parse result is ignored, and matching ignores case. A failed parse leaves type
            // at the enum's zero value.
            Enum.TryParse(widget.Type, true, out MediaTypeEnum type);
            switch (type)
            {
                case MediaTypeEnum.PICTURE:
                case MediaTypeEnum.GIF:
                    return new JtImageWidget { File = widget.DataSource };
                case MediaTypeEnum.RICH_TEXT:
                case MediaTypeEnum.ARCH_TEXT:
                case MediaTypeEnum.COLORFUL_TEXT:
                    // 多行文字连成一行，同编辑器协议表所示
                    var lines = widget.GetMetadata<RichTextInfo>()?.Content?.Lines;
                    // Segments are joined inside each line, and the lines are joined with no
                    // separator, so lines "AB" and "C" give "ABC". With no lines, the widget's
                    // name is used, or an empty string.
                    return new JtTextWidget { Text = lines?.Count > 0 ? string.Concat(lines.Select(l => string.Concat(l.Segs.Select(seg => seg.Content)))) : widget.Name ?? "" };
                default:
                    return null;
            }
        }

        /// <summary>
        /// 交通协议全文
        /// </summary>
        public string ToTrafficProtocol()
        {
            // For example, one 5-second page with one text widget on a 64x32 program gives
            // "[all]", "items=1", "[item1]", "param=5,1,1,1,0,5,1", "txt=…", "info=64,32", joined
            // with CRLF.
            var lines = new List<string> { "[all]", $"items={Pages.Count}" };
            for (int i = 0; i < Pages.Count; i++)
            {
                lines.Add($"[item{i + 1}]");
                // Only the duration varies. The other param fields are fixed for every page.
                lines.Add($"param={Pages[i].Duration},1,1,1,0,5,1");
                lines.AddRange(Pages[i].Widgets.Select(w => w.ToTrafficProtocol()));
            }
            lines.Add($"info={W},{H}");
            // No separator follows the final info line.
            return string.Join(Separator, lines);
        }
    }

    /// <summary>
    /// 交通屏节目的一页
    /// </summary>
    public class JtPage
    {
        /// <summary>时长（秒）</summary>
        public long Duration { get; set; }

        public List<JtWidgetContainer> Widgets { get; } = new List<JtWidgetContainer>();
    }

    /// <summary>
    /// 交通屏页面中的一个组件（位置与尺寸为像素）
    /// </summary>
    public abstract class JtWidgetContainer
    {
        /// <summary>
        /// Copied from the widget. It is not written into the protocol.
        /// </summary>
        public Guid? Uuid { get; set; }

        public int X { get; set; }

        public int Y { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public abstract string ToTrafficProtocol();
    }

    /// <summary>
    /// 文字组件：txt=x,y,宽,高,文字（多行文字连成一行）
    /// </summary>
    public class JtTextWidget : JtWidgetContainer
    {
        public string Text { get; set; }

        /// <summary>
        /// The text is appended as the last field exactly as it is.
        /// </summary>
        public override string ToTrafficProtocol() => $"txt={X},{Y},{Width},{Height},{Text}";
    }
}
