/*
 * Image widget of the traffic-screen protocol. Its output spans two protocol lines joined by
 * JtProgram.Separator, such as "img=0,0,64,32" followed by "file=" and the widget's file.
 */
namespace Brireria.Core.Program.JtProgram.MediaWidget
{
    /// <summary>
    /// 图片组件：两行，img=x,y,宽,高 与 file=文件名
    /// </summary>
    public class JtImageWidget : JtWidgetContainer
    {
        public string File { get; set; }

        public override string ToTrafficProtocol() => $"img={X},{Y},{Width},{Height}{JtProgram.Separator}file={File}";
    }
}
