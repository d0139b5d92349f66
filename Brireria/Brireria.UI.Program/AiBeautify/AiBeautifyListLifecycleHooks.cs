/*
 * Keeps beautify data in step when pages are deleted or copied in a playlist. A deleted page is
 * passed to the page command's revert, if a command is registered. A copied page gets the source's
 * local asset folder and repository row under the new page id, but only when the source's beautify
 * status is Ready.
 */
using System.IO;
using Brireria.Base.Log;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>页条增删页后的美化收尾：删页时删该页的美化行与本地结果，复制页时新页带上已完成的美化结果</summary>
internal static class AiBeautifyListLifecycleHooks
{
    public static void AfterDeletePage(string playListUuid, string pageUuid)
    {
        // With no page command registered, nothing is done for the deleted page.
        AiBeautifyServices.PageCommand?.RevertToOriginal(playListUuid, pageUuid);
    }

    public static void AfterCopyPage(string playListUuid, string sourcePageUuid, string newPageUuid)
    {
        var repository = new AiBeautifyPageRepository();
        var row = repository.Get(playListUuid, sourcePageUuid);
        // A missing row also returns here, because its status compares as null.
        if (row?.BeautifyStatus != BeautifyStatus.Ready)
        {
            return;
        }
        var assets = new AiBeautifyAssetStore();
        var source = assets.PageDir(playListUuid, sourcePageUuid);
        if (Directory.Exists(source))
        {
            var target = assets.PageDir(playListUuid, newPageUuid);
            // Copies every file under the source folder, subfolders included, to the same relative
            // path under the target, overwriting existing files.
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(target, Path.GetRelativePath(source, file));
                // Each target folder is created first, because File.Copy does not create
                // directories.
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy, true);
            }
        }
        // The row is written whether or not the source folder existed, with only the page id
        // changed.
        repository.Upsert(new AiBeautifyPageEntity
        {
            PlayListUuid = playListUuid, PageUuid = newPageUuid, Kind = row.Kind, TaskId = row.TaskId, BeautifyStatus = row.BeautifyStatus,
            CanRevertToOriginal = row.CanRevertToOriginal, PageImageMd5 = row.PageImageMd5, AiNotifyState = row.AiNotifyState,
        });
        NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Copy page result pl={playListUuid} page={sourcePageUuid}->{newPageUuid}");
    }
}
