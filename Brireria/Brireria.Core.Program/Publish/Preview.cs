/*
 * Shows a program in the local preview. It converts the program with the publish protocol
 * converter in preview mode, writes the protocol file and copies the referenced media into a
 * preview folder for that program, and hands the folder to the preview renderer. Any failure,
 * including an exception, ends in a logged false return.
 */
using AppPreviewCore;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Config;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brireria.Core.Program.Publish;

/// <summary>
/// 本机预览：把节目按发布协议转好放进预览目录，交给预览渲染器显示
/// </summary>
public static class Preview
{
    /// <summary>
    /// 打开预览窗口，已打开时切到这个节目的 pageIndex 页。转换或渲染器失败时返回 false。
    /// </summary>
    public static bool TryStartOrActivatePreview(PlayListData playListData, DeviceModel deviceModel, int pageIndex)
    {
        try
        {
            var mediaList = new List<DesUnit>();
            var thumbnails = new List<brireria.Core.Device.Model.Publish.FileInfo>();
            // A null result means the conversion failed; the media list is passed by reference.
            Planlist planlist = ConvertProtocolFactory.CreateProtocolConvert().ToJson(playListData, deviceModel, ref mediaList, null, thumbnails, isPreview: true);
            if (planlist == null)
            {
                NLogHelper.LogError(LogModuleType.Program, $"预览转换失败 program={playListData?.Name}");
                return false;
            }

            // The folder is derived from the program Uuid, so previewing the same program again
            // reuses it.
            string folder = CommonFolderHelper.GetConfigPath(playListData.Uuid, "Preview");
            string relationPath = new ConvertToJsonFile().ExportConvertProtocolToFile(planlist, folder);
            // Copies only resources whose Url exists on disk and that have a FileName, storing
            // each under that name; the others are skipped without a log line.
            foreach (DesUnit unit in planlist.Resources.Where(u => File.Exists(u.Url) && !string.IsNullOrEmpty(u.FileName)))
            {
                FileManager.CopyFile(unit.Url, Path.Combine(folder, unit.FileName));
            }

            // The renderer gets the folder and only the file name of the protocol file; a code of
            // 0 means success.
            int code = PreviewRenderer.StartOrActivate(folder, Path.GetFileName(relationPath), pageIndex);
            NLogHelper.LogInfo(LogModuleType.Program, $"预览 program={playListData.Name} page={pageIndex} folder={folder} code={code}");
            return code == 0;
        }
        catch (Exception ex)
        {
            // Catches everything, so a caller sees only false, and the cause appears in the log.
            NLogHelper.LogError(LogModuleType.Program, $"预览失败 program={playListData?.Name}", ex);
            return false;
        }
    }
}
