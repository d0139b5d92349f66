/*
 * Bundles an Office helper result code with image paths and a header, set once by the constructor.
 */
using System.Collections.Generic;

namespace Brireria.UI.Program.Helper;

public class OfficeConvertImageGroupResult
{
    public List<string> ImagePaths { get; }
    public string Header { get; }
        
    public Base.Utils.Helper.Office.OfficeHelperResultCode Code { get; }

    public OfficeConvertImageGroupResult(Base.Utils.Helper.Office.OfficeHelperResultCode code,List<string> imagePaths,string header)
    {
        // Keeps the caller's list itself, not a copy, and does not check it for null.
        this.ImagePaths = imagePaths;
        this.Header = header;
        this.Code = code;
    }
}
