/*
 * Maps a stored import failure code to localized text, building the resource key from the enum
 * name.
 */
using Brireria.Base.Utils.Helper;
using Brireria.Core.ProgramImport.Model;

namespace Brireria.Core.ProgramImport;

/// <summary>
/// 导入失败原因码的显示文字
/// </summary>
public static class ImportTaskFailCodeToStringConverter
{
    public static string GetLocalizedMessage(int? failCode)
    {
        if (failCode is null or 0)
        {
            return string.Empty;
        }
        // Code 2, for example, builds the key Program_ImportFail_ProgramNotFound.
        return ResourceDictionaryManager.GetResource($"Program_ImportFail_{(ProgramImportFromDeviceFailCode)failCode.Value}");
    }
}
