/*
 * Reads and patches rows of the Playlist table through DataAccessBase's QueryBySql and
 * ExecuteWriteSql helpers. One query projects the lightweight metadata used to list programs and
 * logs how long it took. The other methods form four backfill sets, for TotalDuration,
 * JTProgramId, ownfilesize and the three Import columns. Each set follows the same sequence: count
 * the pending rows, fetch a batch, then update each row by Uuid. A pending row is marked by the
 * sentinel -1 (or NULL for ownfilesize), and every update re-checks that marker, so a row that is
 * already filled is left untouched.
 */
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Log;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Entity;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Brireria.Core.Program.DbAccess.DataAccess
{
    public class PlaylistDataAccess : DataAccessBase<PlaylistEntity>
    {
        public PlaylistDataAccess():base()
        {
        }

        /// <summary>
        /// 按 ProgramType 拉取节目元数据，仅投影列表面板需要的扁平字段（Uuid/Name/Width/Height/Thumbpath/Desc/RisplayScreen 等）。
        /// 显式 SELECT 子列表，跳过 PlaylistJson / WidgetInfo / ResPath 这几列重字段，避免 Dapper 物化多余数据。
        /// TotalDuration 单列映射到 model 的 TotalDurationFromDb 上。
        /// </summary>
        public List<PlayListData> QueryPlayListMetaList(ProgramType programType)
        {
            // The timing covers the query and the list materialisation only; the elapsed time and
            // the row count are logged together.
            var sw = Stopwatch.StartNew();

            // Dapper maps columns by name, so each alias must match a PlayListData property
            // exactly; a column with no matching property is dropped and the property keeps its
            // default. Rows come back with the newest UpdateTime first.
            const string sql = @"
SELECT
    Uuid,
    Name,
    PickPolicy,
    Width,
    Height,
    Thumbpath,
    Desc,
    RisplayScreen,
    Series,
    Equipment,
    ProgramType,
    TotalDuration AS TotalDurationFromDb,
    JTProgramId AS JTProgramIdFromDb,
    -- ownfilesize 列可空（回填跳过行）：NULL 归一为哨兵 -1，防止 Dapper 将 NULL 映射为非可空 long 的默认值 0 被误判为已回填
    COALESCE(ownfilesize, -1) AS OwnFileSizeFromDb,
    ImportBySn AS ImportBySnFromDb,
    ImportTaskStatus AS ImportTaskStatusFromDb,
    ImportTaskFailCode AS ImportTaskFailCodeFromDb,
    UpdateTime AS DesktopUpdatetime,
    CreatedTime AS DesktopCreatetime
FROM Playlist
WHERE ProgramType = @ProgramType
ORDER BY UpdateTime DESC;";
            // The enum is compared as its integer value. ToList forces the query to run before the
            // stopwatch stops.
            var results = QueryBySql<PlayListData>(sql, new { ProgramType = (int)programType }).ToList();

            sw.Stop();
            Brireria.Base.Log.NLogHelper.LogInfo(
                LogModuleType.Program,
                $"[PerfTiming][DB] QueryPlayListMetaList end programType={(int)programType} rows={results.Count} elapsedMs={sw.ElapsedMilliseconds}");

            return results;
        }

        /// <summary>
        /// 统计 TotalDuration = -1 的待回填行数。
        /// </summary>
        public int CountPendingTotalDurationBackfill()
        {
            const string sql = @"SELECT COUNT(1) FROM Playlist WHERE TotalDuration = -1;";
            // COUNT always yields one row, so FirstOrDefault returns the count, which is 0 when
            // nothing is pending.
            return QueryBySql<int>(sql).FirstOrDefault();
        }

        /// <summary>
        /// 拉一批 TotalDuration = -1 的行（含 PlaylistJson + ProgramType）。
        /// 分批 LIMIT N 由调用方控制。
        /// </summary>
        public List<PlaylistDurationBackfillRow> FetchPendingTotalDurationBatch(int limit)
        {
            // There is no ORDER BY and no offset. A row leaves this result only after its
            // TotalDuration changes from -1, so any row the caller does not update comes back in
            // every later batch.
            const string sql = @"
SELECT Uuid, PlaylistJson, ProgramType
FROM Playlist
WHERE TotalDuration = -1
LIMIT @Limit;";
            return QueryBySql<PlaylistDurationBackfillRow>(sql, new { Limit = limit }).ToList();
        }

        /// <summary>按主键把单行的 TotalDuration 写进 DB，返回受影响行数。</summary>
        public int UpdateTotalDuration(string uuid, long totalDurationMs)
        {
            // The -1 guard turns the write into a no-op that returns 0 for a row that is already
            // filled. Writing -1 itself keeps the row pending.
            const string sql = @"
UPDATE Playlist
SET TotalDuration = @TotalDuration
WHERE Uuid = @Uuid AND TotalDuration = -1;";
            return ExecuteWriteSql(sql, new { TotalDuration = totalDurationMs, Uuid = uuid });
        }

        /// <summary>统计 ProgramType=1（PLAYLIST）且 JTProgramId=-1 的待回填行数。</summary>
        public int CountPendingJtProgramIdBackfill()
        {
            const string sql = @"
SELECT COUNT(1)
FROM Playlist
WHERE ProgramType = @ProgramType AND JTProgramId = -1;";
            // Only PLAYLIST rows are counted; rows of other types that hold JTProgramId -1 are
            // never selected by this set.
            return QueryBySql<int>(sql, new { ProgramType = (int)ProgramType.PLAYLIST }).FirstOrDefault();
        }

        /// <summary>拉一批 ProgramType=1 且 JTProgramId=-1 的行（含 PlaylistJson + ProgramType）。</summary>
        public List<PlaylistDurationBackfillRow> FetchPendingJtProgramIdBatch(int limit)
        {
            const string sql = @"
SELECT Uuid, PlaylistJson, ProgramType
FROM Playlist
WHERE ProgramType = @ProgramType AND JTProgramId = -1
LIMIT @Limit;";
            // Batching works as in the duration fetch: a row keeps returning until its JTProgramId
            // is no longer -1.
            return QueryBySql<PlaylistDurationBackfillRow>(sql, new { ProgramType = (int)ProgramType.PLAYLIST, Limit = limit }).ToList();
        }

        /// <summary>按主键把单行的 JTProgramId 写进 DB，返回受影响行数。</summary>
        public int UpdateJtProgramId(string uuid, int jtProgramId)
        {
            // The guard checks only the -1 marker and not ProgramType, so any row with this Uuid
            // that still holds -1 is written.
            const string sql = @"
UPDATE Playlist
SET JTProgramId = @JTProgramId
WHERE Uuid = @Uuid AND JTProgramId = -1;";
            return ExecuteWriteSql(sql, new { JTProgramId = jtProgramId, Uuid = uuid });
        }

        /// <summary>统计 ownfilesize 列为 NULL 或负数（哨兵 -1）的待回填行数。</summary>
        public int CountPendingOwnFileSizeBackfill()
        {
            // The predicate matches both real NULLs and negative values such as the -1 that the
            // metadata query reports in place of NULL. The fetch and the update use the same
            // predicate, so all three methods agree on which rows are pending.
            const string sql = @"SELECT COUNT(1) FROM Playlist WHERE ownfilesize IS NULL OR ownfilesize < 0;";
            return QueryBySql<int>(sql).FirstOrDefault();
        }

        /// <summary>拉一批 ownfilesize 列为 NULL 或负数（哨兵 -1）的行（含 PlaylistJson + ProgramType）。</summary>
        public List<PlaylistDurationBackfillRow> FetchPendingOwnFileSizeBatch(int limit)
        {
            const string sql = @"
SELECT Uuid, PlaylistJson, ProgramType
FROM Playlist
WHERE ownfilesize IS NULL OR ownfilesize < 0
LIMIT @Limit;";
            return QueryBySql<PlaylistDurationBackfillRow>(sql, new { Limit = limit }).ToList();
        }

        /// <summary>按主键把单行的 ownfilesize 写进 DB，返回受影响行数。</summary>
        public int UpdateOwnFileSize(string uuid, long ownFileSize)
        {
            const string sql = @"
UPDATE Playlist
SET ownfilesize = @OwnFileSize
WHERE Uuid = @Uuid AND (ownfilesize IS NULL OR ownfilesize < 0);";
            // Returns 0 when the row already holds a non-negative size; passing a negative
            // ownFileSize leaves the row pending.
            return ExecuteWriteSql(sql, new { OwnFileSize = ownFileSize, Uuid = uuid });
        }

        /// <summary>统计 ImportTaskStatus = -1 的待回填行数。</summary>
        public int CountPendingImportTaskBackfill()
        {
            // Like the other counts, this yields 0 when no row is pending.
            const string sql = @"SELECT COUNT(1) FROM Playlist WHERE ImportTaskStatus = -1;";
            return QueryBySql<int>(sql).FirstOrDefault();
        }

        /// <summary>拉一批 ImportTaskStatus=-1 的行（含 PlaylistJson + ProgramType）。</summary>
        public List<PlaylistDurationBackfillRow> FetchPendingImportTaskBatch(int limit)
        {
            const string sql = @"
SELECT Uuid, PlaylistJson, ProgramType
FROM Playlist
WHERE ImportTaskStatus = -1
LIMIT @Limit;";
            return QueryBySql<PlaylistDurationBackfillRow>(sql, new { Limit = limit }).ToList();
        }

        /// <summary>按主键把单行的 Import* 三列写进 DB，返回受影响行数。</summary>
        public int UpdateImportTaskColumns(string uuid, string importBySn, int importTaskStatus, int importTaskFailCode)
        {
            // The three Import columns are set together, and only while ImportTaskStatus is still
            // -1. If importTaskStatus is passed as -1, the row stays in later pending batches.
            const string sql = @"
UPDATE Playlist
SET ImportBySn = @ImportBySn,
    ImportTaskStatus = @ImportTaskStatus,
    ImportTaskFailCode = @ImportTaskFailCode
WHERE Uuid = @Uuid AND ImportTaskStatus = -1;";
            return ExecuteWriteSql(sql, new
            {
                ImportBySn = importBySn,
                ImportTaskStatus = importTaskStatus,
                ImportTaskFailCode = importTaskFailCode,
                Uuid = uuid
            });
        }
    }

    /// <summary>
    /// 一行回填需要的三个字段。
    /// </summary>
    public sealed class PlaylistDurationBackfillRow
    {
        /// <summary>
        /// All four fetch methods use this row type, not only the duration backfill; Uuid is the
        /// key that the matching Update method takes.
        /// </summary>
        public string Uuid { get; set; } = string.Empty;
        /// <summary>
        /// It has no initializer, so it is null unless the query supplies a value.
        /// </summary>
        public string PlaylistJson { get; set; }
        /// <summary>
        /// Dapper converts the integer column into the enum value.
        /// </summary>
        public ProgramType ProgramType { get; set; }
    }
}
