namespace Brireria.Base.Utils.Helper.Office.Word
{
    /// <summary>
    /// 通过 WPS 文字（KWps.Application）把 Word 文档转为图片
    /// </summary>
    public class WordHelperByWps : IOfficeHelper
    {
        /// <inheritdoc />
        public OfficeHelperResultCode GetImages(string filePath, string outputPath, out List<string> outputImages, IOfficeConversionParameters conversionParameters)
        {
            outputImages = new List<string>();
            // On a parameter type mismatch the call returns before any checks, and outputImages
            // stays an empty list.
            if (conversionParameters is not WordConversionParameters wordConversionParameters)
            {
                return OfficeHelperResultCode.InconsistentRequestParameterTypes;
            }

            if (!ParameterVerification(filePath, outputPath, conversionParameters, out var code))
            {
                return code;
            }

            // Any exception thrown by this lambda becomes ProcessingError inside ExportThroughPdf,
            // and the WPS instance is still quit. A height of zero or less means no height limit.
            return WpsAutomation.ExportThroughPdf("KWps.Application", filePath, outputPath,
                wordConversionParameters.Width, wordConversionParameters.Height,
                (app, source, pdf) =>
                {
                    // The document is opened read-only with the conversion prompt turned off, so
                    // the source file is never changed and a dialog cannot block the hidden
                    // instance.
                    var document = app.Documents.Open(source, false, true);
                    // 17: wdExportFormatPDF
                    document.ExportAsFixedFormat(pdf, 17);
                    // The document closes without saving, so no save prompt appears in the hidden
                    // instance.
                    document.Close(false);
                }, out outputImages);
        }

        /// <inheritdoc />
        public bool ParameterVerification(string filePath, string outputPath, IOfficeConversionParameters conversionParameters, out OfficeHelperResultCode officeHelperResultCode)
        {
            return IOfficeHelper.ParameterVerificationCommon(filePath, outputPath, conversionParameters, out officeHelperResultCode);
        }
    }
}
