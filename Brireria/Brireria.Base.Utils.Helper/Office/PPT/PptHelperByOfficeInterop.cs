using System.IO;
using System.Runtime.InteropServices;
using Brireria.Base.Log;
using Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Brireria.Base.Utils.Helper.Office.PPT
{
    /// <summary>
    /// 通过 PowerPoint 自动化把每页幻灯片导出为 PNG（0.png、1.png……）
    /// </summary>
    public class PptHelperByOfficeInterop : IOfficeHelper
    {
        /// <inheritdoc />
        public OfficeHelperResultCode GetImages(string filePath, string outputPath, out List<string> outputImages, IOfficeConversionParameters conversionParameters)
        {
            outputImages = new List<string>();
            if (!File.Exists(filePath))
            {
                return OfficeHelperResultCode.FileNotFound;
            }

            if (!ParameterVerification(filePath, outputPath, conversionParameters, out var code))
            {
                return code;
            }

            if (conversionParameters is not PptConversionParameters pptConversionParameters)
            {
                return OfficeHelperResultCode.InconsistentRequestParameterTypes;
            }

            PowerPoint.Application? application = null;
            PowerPoint.Presentation? presentation = null;
            try
            {
                application = new PowerPoint.Application();
                presentation = application.Presentations.Open(filePath, MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoFalse);
                int width = pptConversionParameters.Width;
                int height = (int)(width * presentation.PageSetup.SlideHeight / presentation.PageSetup.SlideWidth);
                for (int i = 1; i <= presentation.Slides.Count; i++)
                {
                    string imagePath = Path.Combine(outputPath, $"{i - 1}.png");
                    presentation.Slides[i].Export(imagePath, "PNG", width, height);
                    outputImages.Add(imagePath);
                }

                return OfficeHelperResultCode.Success;
            }
            catch (COMException ex) when (ex.ErrorCode == IOfficeHelper.OfflineAndWpsNotInstalledExcetionCode)
            {
                NLogHelper.LogInfo("PptHelperByOfficeInterop: 未安装 PowerPoint");
                return OfficeHelperResultCode.OfflineAndWpsNotInstalled;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("PptHelperByOfficeInterop Exception:", ex, nameof(GetImages));
                return OfficeHelperResultCode.ProcessingError;
            }
            finally
            {
                if (presentation != null)
                {
                    presentation.Close();
                    Marshal.ReleaseComObject(presentation);
                }

                if (application != null)
                {
                    application.Quit();
                    Marshal.ReleaseComObject(application);
                }
            }
        }

        /// <inheritdoc />
        public bool ParameterVerification(string filePath, string outputPath, IOfficeConversionParameters conversionParameters, out OfficeHelperResultCode officeHelperResultCode)
        {
            return IOfficeHelper.ParameterVerificationCommon(filePath, outputPath, conversionParameters, out officeHelperResultCode);
        }
    }
}
