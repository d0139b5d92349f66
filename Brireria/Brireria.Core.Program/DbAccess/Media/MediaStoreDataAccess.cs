/*
 * Stores file MD5 hashes in the MediaStore table and returns one only while it still matches the
 * file on disk. TryGetMd5ByFilePath first checks that the file exists and tries an exact FilePath
 * match. It then falls back to records whose path contains the file name, comparing normalised
 * full paths without regard to case. IsMd5UpToDate accepts a candidate only when it has a hash,
 * the same size and a close enough write time. A null result means no usable stored hash was
 * found.
 */
using System;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.DB.DAL.DBModels;
using System.IO;
using System.Linq;
using Brireria.Base.Log;

namespace Brireria.Core.Program.DbAccess.Media
{
    public class MediaStoreDataAccess : DataAccessBase<Base.DB.DAL.DBModels.MediaStoreEntity>
    {
        /// <summary>
        /// The number of seconds by which file and record write times may differ and still match;
        /// the comparison is strict, so exactly 2.0 fails.
        /// </summary>
        const double Md5GateTimeTolerance = 2.0;

        public MediaStoreDataAccess()
        {
        }

        protected MediaStoreDataAccess(string dbPath) : base(dbPath)
        {
        }

        public bool AddOrUpdate(Base.DB.DAL.DBModels.MediaStoreEntity data)
        {
            // Makes two calls: a primary-key lookup picks Insert, where success means a non-null
            // result, or Update.
            return SelectByPrimaryKey(data.Uuid) == null ? Insert(data) != null : Update(data);
        }

        public string TryGetMd5ByFilePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return null;
            }

            if (!File.Exists(filePath))
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"TryGetMd5ByFilePath 文件不存在: {filePath}");
                return null;
            }

            FileInfo fileInfo = new FileInfo(filePath);

            var result = Select(x => x.FilePath == filePath).FirstOrDefault();
            if (IsMd5UpToDate(result, fileInfo))
            {
                return result.Md5;
            }

            var fileName = fileInfo.Name;
            var normalizedTarget = NormalizeMediaPath(filePath);
            // Example: a stored path "D:/Media/a.mp4" fails the exact match for "d:\media\a.mp4",
            // but the name search finds it and it matches after normalisation, ignoring case.
            var candidates = Select(x => x.FilePath.Contains(fileName)).ToList();
            var repoResult = candidates.FirstOrDefault(x =>
                !string.IsNullOrEmpty(x.FilePath) &&
                string.Equals(NormalizeMediaPath(x.FilePath), normalizedTarget, StringComparison.OrdinalIgnoreCase));

            if (!IsMd5UpToDate(repoResult, fileInfo))
            {
                return null;
            }

            return repoResult.Md5;
        }

        private static bool IsMd5UpToDate(Base.DB.DAL.DBModels.MediaStoreEntity record, FileInfo fileInfo)
        {
            if (record == null || string.IsNullOrEmpty(record.Md5))
            {
                return false;
            }

            if (record.FileSize != fileInfo.Length)
            {
                return false;
            }

            var recordTime = record.LastWriteTime.ToUniversalTime();
            // For MinValue or MaxValue the time check is skipped, and a matching size alone
            // accepts the hash. ToUniversalTime treats an Unspecified kind as local time.
            if (record.LastWriteTime == DateTime.MinValue || record.LastWriteTime == DateTime.MaxValue)
            {
                return true;
            }

            return Math.Abs((fileInfo.LastWriteTimeUtc - recordTime).TotalSeconds) < Md5GateTimeTolerance;
        }

        private static string NormalizeMediaPath(string path)
        {
            try
            {
                // GetFullPath resolves relative paths against the current directory; if it throws,
                // only the slash replacement is returned.
                return Path.GetFullPath(path.Replace('/', '\\'));
            }
            catch (Exception)
            {
                return path.Replace('/', '\\');
            }
        }
    }
}
