/*
 * Static front for the preview renderer's global settings. The setters write PreviewWidgets
 * statics and always return 0. The HTML editor's open, close and export calls are forwarded
 * unchanged.
 */
using System.IO;
using AppPreviewCore;

namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 预览渲染器的全局设置：每个窗口最多几个控件、设备类型（TB/JT）、字体
    /// </summary>
    public static class RtPreviewDll
    {
        public static int SetContainerMaxWidget(int max)
        {
            // The value is stored as given, with no range check.
            PreviewWidgets.ContainerMaxWidget = max;
            return 0;
        }

        public static int SetDeviceModel(string deviceModel)
        {
            PreviewWidgets.DeviceModel = deviceModel;
            return 0;
        }

        /// <summary>美化编辑器（HTML）打开一页的美化结果：会话、页、结果 HTML 与页的大小</summary>
        public static void OpenCefWebEditor(string openBody) => PreviewWidgets.OpenCefWebEditor(openBody);

        public static void CloseCefWebEditor() => PreviewWidgets.CloseCefWebEditor();

        /// <summary>美化编辑器（HTML）导出当前页：0 为已受理，结果经编辑器回调（event="export"）送回</summary>
        public static int ExportCefWebEditor(string exportBody) => PreviewWidgets.ExportCefWebEditor(exportBody);

        /// <summary>按字体文件加一种字体；文件不在时为 1</summary>
        public static int AddSystemFont(string fontPath, string fontFamilyName)
        {
            // A missing file returns 1 and registers nothing.
            if (!File.Exists(fontPath))
            {
                return 1;
            }
            // Stored under the family name through the indexer, so adding the same family again
            // points it at the new path.
            PreviewWidgets.SystemFonts[fontFamilyName] = fontPath;
            return 0;
        }
    }
}
