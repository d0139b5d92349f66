/*
 * Writes media-library file records to the MediaStore table through MediaStoreDataAccess, using
 * one lazily created shared instance. UpdateMediaStore reads the file's size and UTC last-write
 * time from disk during the call, so the stored row matches the file as it is at that moment.
 */
using System.IO;
using Brireria.Base.DB.DAL.DBModels;
using Brireria.Core.Program.DbAccess.Media;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 媒体库中的文件：按 Uuid 保存，文件 MD5 与 AI 生成标记记入 MediaStore 表
    /// </summary>
    public class MediaStoreManager
    {
        private static MediaStoreManager _instance;

        private readonly MediaStoreDataAccess _dataAccess = new MediaStoreDataAccess();

        public static MediaStoreManager GetInstance()
        {
            return _instance ??= new MediaStoreManager();
        }

        public bool UpdateMediaStore(WidgetMediaStore item)
        {
            // A missing file or empty Md5 returns false without touching the table.
            if (!File.Exists(item.FilePath) || string.IsNullOrEmpty(item.Md5))
            {
                return false;
            }
            var file = new FileInfo(item.FilePath);
            // Returns whatever AddOrUpdate reports; rows are keyed by the item's Uuid.
            return _dataAccess.AddOrUpdate(new MediaStoreEntity
            {
                Uuid = item.Uuid,
                FilePath = item.FilePath,
                Md5 = item.Md5,
                FileSize = file.Length,
                LastWriteTime = file.LastWriteTimeUtc,
                IsAiGenerated = item.IsAiGenerated,
            });
        }
    }
}
