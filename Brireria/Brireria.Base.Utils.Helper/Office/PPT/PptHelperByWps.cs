namespace Brireria.Base.Utils.Helper.Office.PPT
{
    /// <summary>
    /// 通过 WPS 演示（KWpp.Application）把 PPT 转为图片，每页一张
    /// </summary>
    public class PptHelperByWps : IOfficeHelper
    {
        /// <inheritdoc />
        public OfficeHelperResultCode GetImages(string filePath, string outputPath, out List<string> outputImages, IOfficeConversionParameters conversionParameters)
        {
            outputImages = new List<string>();
            if (conversionParameters is not PptConversionParameters pptConversionParameters)
            {
                return OfficeHelperResultCode.InconsistentRequestParameterTypes;
            }

            if (!ParameterVerification(filePath, outputPath, conversionParameters, out var code))
            {
                return code;
            }

            return WpsAutomation.ExportThroughPdf("KWpp.Application", filePath, outputPath, pptConversionParameters.Width, 0,
                (app, source, pdf) =>
                {
                    // ReadOnly = msoTrue(-1), Untitled = msoFalse, WithWindow = msoFalse
                    var presentation = app.Presentations.Open(source, -1, 0, 0);
                    // 32: ppSaveAsPDF
                    presentation.SaveAs(pdf, 32);
                    presentation.Close();
                }, out outputImages);
        }

        /// <inheritdoc />
        public bool ParameterVerification(string filePath, string outputPath, IOfficeConversionParameters conversionParameters, out OfficeHelperResultCode officeHelperResultCode)
        {
            return IOfficeHelper.ParameterVerificationCommon(filePath, outputPath, conversionParameters, out officeHelperResultCode);
        }
    }
}
