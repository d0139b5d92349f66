using System.IO;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper.Office.Pdf;

namespace Brireria.Base.Utils.Helper.Office
{
    /// <summary>
    /// WPS 自动化（按 ProgID 晚绑定）：WPS 把文档导出为 PDF，再由 PdfHelper 按页转图。
    /// 未安装 WPS 时 ProgID 取不到类型。
    /// </summary>
    internal static class WpsAutomation
    {
        /// <summary>
        /// Every early return leaves outputImages as an empty list. A missing file is reported
        /// before any COM object is created.
        /// </summary>
        internal static OfficeHelperResultCode ExportThroughPdf(string progId, string filePath, string outputPath, int width, int height,
            Action<dynamic, string, string> exportPdf, out List<string> outputImages)
        {
            outputImages = new List<string>();
            if (!File.Exists(filePath))
            {
                return OfficeHelperResultCode.FileNotFound;
            }

            Type? type = null;
            try
            {
                // The ProgID lookup gives null when it is not registered. An exception here is
                // logged and then handled the same way, as WPS not installed.
                type = Type.GetTypeFromProgID(progId);
            }
            catch (Exception ex)
            {
                NLogHelper.LogInfo($"WPS ProgID {progId} 不可用: {ex.Message}");
            }

            if (type == null)
            {
                return OfficeHelperResultCode.OfflineAndWpsNotInstalled;
            }

            // The intermediate PDF always uses this one name inside outputPath.
            string pdfPath = Path.Combine(outputPath, "temp.pdf");
            dynamic? app = null;
            try
            {
                app = Activator.CreateInstance(type);
                // The instance is hidden before the export so no window appears.
                app!.Visible = false;
                exportPdf(app, filePath, pdfPath);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"WPS {progId} 导出PDF失败", ex);
                return OfficeHelperResultCode.ProcessingError;
            }
            finally
            {
                // Quit has its own try so that a failing Quit only logs a warning. It does not
                // replace the export result or the export error.
                try
                {
                    app?.Quit();
                }
                catch (Exception ex)
                {
                    NLogHelper.LogWarn($"WPS {progId} Quit 失败: {ex.Message}");
                }
            }

            try
            {
                // A height of zero or less becomes int.MaxValue, meaning no height limit. For
                // example, height 0 becomes int.MaxValue.
                return new PdfHelper().GetImages(pdfPath, outputPath, out outputImages,
                    new PdfConversionParameters(width, height > 0 ? height : int.MaxValue));
            }
            finally
            {
                // The PDF is deleted even if the image conversion throws.
                File.Delete(pdfPath);
            }
        }
    }
}
