/*
 * Backs the media-library tab. The static ImportFiles classifies each path by extension, upserts a
 * MediaStore row keyed by file path, and publishes refresh messages. OnRefreshList rebuilds
 * MediaItems from every stored row, newest write time first. It drops unknown types, files that no
 * longer exist and, when IsImageOnly is set, videos, and restores check marks by Uuid. The
 * selection helpers set IsChecked across the items, and deletion removes rows from the store and
 * the list but leaves the files on disk.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using Base.MessageCenter;
using Brireria.Base.DB.DAL.DBModels;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models.Enum;
using Brireria.Core.Program.DbAccess.Media;
using Brireria.UI.Program.Models;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Program.ViewModel.BottomTab;

/// <summary>
/// 媒体库：导入过的图片、GIF、视频（MediaStore 表中仍存在的文件）。可选中、全选、删除，拖到画布。
/// 导入后发 "RefreshMediaList"，打开的媒体库随之刷新。
/// </summary>
public class MediaListControlViewModel : AbsTabWidgetListControlViewModel
{
    /// <summary>
    /// .gif is handled separately in GetMediaStoreType, so GIFs get their own type.
    /// </summary>
    private static readonly string[] PictureExtensions = { ".jpg", ".jpeg", ".png", ".bmp" };
    private static readonly string[] VideoExtensions = { ".mp4", ".avi", ".mov", ".mkv", ".wmv", ".flv", ".ts" };
    /// <summary>
    /// Instance store used by refresh and delete; the static ImportFiles creates its own.
    /// </summary>
    private readonly MediaStoreDataAccess _dataAccess = new MediaStoreDataAccess();
    private ICommand? _deleteItemCommand;

    public ObservableCollection<DragWidgetItem<WidgetMediaStore>> MediaItems { get; } = new ObservableCollection<DragWidgetItem<WidgetMediaStore>>();

    /// <summary>
    /// 只列图片（含 GIF）
    /// </summary>
    public bool IsImageOnly { get; set; }

    /// <summary>
    /// 当前节目不支持的类型：仍列出，但不能拖到画布
    /// </summary>
    public IReadOnlyCollection<MediaStoreType>? UnsupportedFileTypes { get; set; }

    public Action? OnScrollToSelectedItem { get; set; }

    public Action? OnScrollToTop { get; set; }

    /// <summary>
    /// 删除一个条目（参数为条目）
    /// </summary>
    public ICommand DeleteItemCommand => _deleteItemCommand ??= new DelegateCommand<object>(item =>
    {
        if (item is DragWidgetItem<WidgetMediaStore> media)
        {
            Delete(new[] { media });
        }
    });

    /// <summary>
    /// 文件扩展名对应的媒体类型，不支持的为 null
    /// </summary>
    public static MediaStoreType? GetMediaStoreType(string filePath)
    {
        // The extension is lower-cased, so "a.PNG" is Picture; a path with no extension gives ""
        // and returns null.
        string extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension == ".gif")
        {
            return MediaStoreType.Gif;
        }

        if (PictureExtensions.Contains(extension))
        {
            return MediaStoreType.Picture;
        }

        return VideoExtensions.Contains(extension) ? MediaStoreType.Video : null;
    }

    /// <summary>
    /// 导入文件（不支持的类型跳过），记入媒体库后通知刷新；返回导入的条目
    /// </summary>
    public static List<WidgetMediaStore> ImportFiles(IEnumerable<string> filePaths)
    {
        var dataAccess = new MediaStoreDataAccess();
        var imported = new List<WidgetMediaStore>();
        foreach (var filePath in filePaths)
        {
            // Unsupported extensions and missing files are logged and skipped without stopping the
            // batch.
            if (GetMediaStoreType(filePath) is not { } type || !File.Exists(filePath))
            {
                NLogHelper.LogInfo($"媒体库导入跳过: {filePath}");
                continue;
            }

            var info = new FileInfo(filePath);
            // Reusing the Uuid of a row with the same path makes a re-import update that row
            // instead of adding another.
            var existing = dataAccess.Select(x => x.FilePath == filePath).FirstOrDefault();
            // The MD5 comes from the store when known, is otherwise computed from the file, and is
            // empty if neither works; size and write time are read fresh.
            var entity = new MediaStoreEntity
            {
                Uuid = existing?.Uuid ?? Guid.NewGuid().ToString(),
                FilePath = filePath,
                Md5 = dataAccess.TryGetMd5ByFilePath(filePath) ?? FileManager.GetMD5WithFilePath(filePath, true) ?? string.Empty,
                FileSize = info.Length,
                LastWriteTime = info.LastWriteTime,
            };
            dataAccess.AddOrUpdate(entity);
            imported.Add(ToMedia(entity, type));
        }

        // Both messages are sent even when nothing was imported; the second carries the count,
        // e.g. 0.
        MessageCenter.Instance.Publish(null, new MessageEventArgs("RefreshMediaList"));
        MessageCenter.Instance.Publish(null, new MessageEventArgs("Program_MediaImported", imported.Count));
        return imported;
    }

    /// <summary>
    /// 从媒体库重新加载，保留仍在的条目的选中状态
    /// </summary>
    public override void OnRefreshList()
    {
        // Check marks are keyed by Uuid because the item objects are replaced below.
        var checkedIds = MediaItems.Where(x => x.IsChecked).Select(x => x.ItemData.Uuid).ToHashSet();
        MediaItems.Clear();
        // Rows are listed newest LastWriteTime first.
        foreach (var entity in _dataAccess.Select(x => true).OrderByDescending(x => x.LastWriteTime))
        {
            if (GetMediaStoreType(entity.FilePath) is not { } type || !File.Exists(entity.FilePath)
                || (IsImageOnly && type == MediaStoreType.Video))
            {
                continue;
            }

            var media = ToMedia(entity, type);
            // With no unsupported list, every type can be dragged; listed types still appear but
            // are flagged.
            media.CanAddToScreen = UnsupportedFileTypes?.Contains(type) != true;
            MediaItems.Add(new DragWidgetItem<WidgetMediaStore>(WidgetTabType.Media, media) { IsChecked = checkedIds.Contains(media.Uuid) });
        }
    }

    public void ClearSelection()
    {
        foreach (var item in MediaItems)
        {
            item.IsChecked = false;
        }
    }

    /// <summary>
    /// 框选开始：从无选中开始
    /// </summary>
    public void InitFileItemChecked() => ClearSelection();

    /// <summary>
    /// 列表选中的条目变了：只有这些条目选中
    /// </summary>
    public void SetFileItemValue(List<AbsDragWidgetItem> items)
    {
        foreach (var item in MediaItems)
        {
            // Items not in the given list are unchecked, so the list becomes the whole selection.
            item.IsChecked = items.Contains(item);
        }
    }

    public void SelectAll()
    {
        foreach (var item in MediaItems)
        {
            item.IsChecked = true;
        }
    }

    /// <summary>
    /// Delete 键：删除选中的条目
    /// </summary>
    public void DeleteKey() => Delete(MediaItems.Where(x => x.IsChecked).ToList());

    /// <summary>
    /// 从媒体库删除（文件本身不删）
    /// </summary>
    private void Delete(IReadOnlyCollection<DragWidgetItem<WidgetMediaStore>> items)
    {
        // Callers pass a separate collection, so removing from MediaItems here doesn't disturb the
        // loop.
        foreach (var item in items)
        {
            var uuid = item.ItemData.Uuid;
            _dataAccess.Delete(x => x.Uuid == uuid);
            MediaItems.Remove(item);
        }
    }

    /// <summary>
    /// Videos get an empty ThumbnailPath; images and GIFs use the file itself as the thumbnail.
    /// </summary>
    private static WidgetMediaStore ToMedia(MediaStoreEntity entity, MediaStoreType type) => new WidgetMediaStore
    {
        Uuid = entity.Uuid,
        FilePath = entity.FilePath,
        Md5 = entity.Md5,
        FileSize = entity.FileSize,
        FileExtendType = type,
        ThumbnailPath = type == MediaStoreType.Video ? string.Empty : entity.FilePath,
        IsAiGenerated = entity.IsAiGenerated,
    };
}
