/*
 * Manages the command.json file. ResetCommandFile removes it. SaveJsonFile overwrites it with a
 * whole model as indented JSON. UpsertProgramInfo reads the file, swaps one entry by name and
 * writes it back, so a sequence of exports builds up one shared file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Models.JsonModel.USBProgram;
using Newtonsoft.Json;

namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// U 盘命令文件（command.json）的读写与合并。文件内容为 JSON（UTF-8，可带 BOM）的 Base64，
/// 由 FileManager.ObjectFromFileByBase64 读回。
/// </summary>
public static class CommandJsonMergeHelper
{
    /// <summary>
    /// 删去命令文件，下次导出从空文件开始
    /// </summary>
    public static void ResetCommandFile(string commandFilePath)
    {
        if (File.Exists(commandFilePath))
        {
            File.Delete(commandFilePath);
        }
    }

    /// <summary>
    /// 整个写入命令文件（覆盖）
    /// </summary>
    public static bool SaveJsonFile(USBProgramJsonModel model, string commandFilePath, bool addBom)
    {
        try
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(model, Formatting.Indented));
            // The BOM is the UTF-8 preamble bytes placed before the JSON. The whole byte array is
            // then Base64-encoded, so the BOM sits inside the encoded text rather than at the
            // start of the file.
            byte[] content = addBom ? Encoding.UTF8.Preamble.ToArray().Concat(json).ToArray() : json;
            FileManager.WriteToFile(commandFilePath, Convert.ToBase64String(content));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            NLogHelper.LogError(LogModuleType.Program, $"SaveJsonFile {commandFilePath} failed", ex);
            return false;
        }
    }

    /// <summary>
    /// 把一项写进已有的命令文件（没有或读不出时新建），替换同名的旧项，其余项不变。
    /// applyBootAndContentOnPlayListChange 为 true 时，新项沿用旧项的播放、导入与覆盖标志。
    /// </summary>
    public static bool UpsertProgramInfo(string commandFilePath, ProgramInfo programInfo, bool applyBootAndContentOnPlayListChange = true)
    {
        // A null read starts from an empty model, so the file is created on save.
        USBProgramJsonModel model = FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(commandFilePath) ?? new USBProgramJsonModel();
        // Matching is by exact, case-sensitive Name, and only the first match is replaced.
        ProgramInfo? existing = model.ProgramInfos.FirstOrDefault(x => x.Name == programInfo.Name);
        if (existing != null)
        {
            if (applyBootAndContentOnPlayListChange)
            {
                programInfo.IsPlay = existing.IsPlay;
                programInfo.IsImport = existing.IsImport;
                programInfo.IsOverride = existing.IsOverride;
            }
            model.ProgramInfos.Remove(existing);
        }
        // The new entry always goes at the end, so an updated entry moves from its old position to
        // last.
        model.ProgramInfos.Add(programInfo);
        // The file is rewritten without a BOM, whatever form it had before.
        return SaveJsonFile(model, commandFilePath, false);
    }
}
