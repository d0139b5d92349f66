/*
 * Data access for the AiBeautifyPage table: one row per playlist, page and feature kind, keyed by
 * AiBeautifyPageKey. Single-row calls rebuild the composite key from the ids and kind, while list
 * and bulk calls filter on the separate PlayListUuid and Kind columns. Upsert fills the key
 * through PrepareForPersist and keeps an existing row's creation time and state. The raw SQL
 * updates change only rows in the states they name. Startup queries select Beautify rows still in
 * progress, and CountByPageImageMd5 counts active rows sharing a page image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DB.DAL.DBModels;
using Dapper;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Log;
using Brireria.Core.AiBeautify.Model;

namespace Brireria.Core.AiBeautify.Repository
{
    /// <summary>AI 美化页记录 DAL（DataAccessBase&lt;AiBeautifyPageEntity&gt;）。</summary>
    public class AiBeautifyPageRepository : DataAccessBase<AiBeautifyPageEntity>
    {
        /// <summary>
        /// Value written to State for new rows, and the only State that CountByPageImageMd5 counts.
        /// </summary>
        private const int DbRowActiveState = 1;

        public AiBeautifyPageRepository() { }

        public AiBeautifyPageRepository(string dbPath) : base(dbPath) { }

        public AiBeautifyPageEntity Get(string playListUuid, string pageUuid, AiPageFeatureKind kind = AiPageFeatureKind.Beautify)
        {
            // Kind defaults to Beautify, so calls with only the two ids read the Beautify row.
            return SelectByPrimaryKey(AiBeautifyPageKey.Make(playListUuid, pageUuid, kind));
        }

        public virtual bool Upsert(AiBeautifyPageEntity entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            // The key must be derived before the lookup below, which searches by it.
            entity.PrepareForPersist();
            entity.State = DbRowActiveState;

            AiBeautifyPageEntity existing = SelectByPrimaryKey(entity.PlayListUuid_PageUuid);
            if (existing != null)
            {
                // An existing row keeps its CreatedTime and State; the caller's other fields
                // overwrite the rest.
                entity.CreatedTime = existing.CreatedTime;
                entity.State = existing.State;
                return Update(entity);
            }

            // If Insert yields null, the row is read again. If it now exists it is updated as
            // above; Upsert returns false only when it is still absent.
            AiBeautifyPageEntity inserted = Insert(entity);
            if (inserted != null)
                return true;

            AiBeautifyPageEntity nowExisting = SelectByPrimaryKey(entity.PlayListUuid_PageUuid);
            if (nowExisting == null)
                return false;

            entity.CreatedTime = nowExisting.CreatedTime;
            entity.State = nowExisting.State;
            return Update(entity);
        }

        public bool Delete(string playListUuid, string pageUuid, AiPageFeatureKind kind = AiPageFeatureKind.Beautify)
        {
            string key = AiBeautifyPageKey.Make(playListUuid, pageUuid, kind);
            // Deletes by composite key, so only the row of that exact kind is removed.
            return Delete((Expression<Func<AiBeautifyPageEntity, bool>>)(x => x.PlayListUuid_PageUuid == key));
        }

        /// <summary>按节目列出记录。<paramref name="kind"/> 非空时追加 Kind 过滤（语义种类列）。</summary>
        public IEnumerable<AiBeautifyPageEntity> ListByPlayList(string playListUuid, AiPageFeatureKind? kind = null)
        {
            if (string.IsNullOrWhiteSpace(playListUuid))
                throw new ArgumentException("节目 UUID 不能为空。", nameof(playListUuid));
            if (kind == null)
            {
                return Select((Expression<Func<AiBeautifyPageEntity, bool>>)(x => x.PlayListUuid == playListUuid));
            }

            // The non-null value is copied out so the predicate compares Kind with a plain enum
            // value.
            var k = kind.Value;
            return Select((Expression<Func<AiBeautifyPageEntity, bool>>)(x =>
                x.PlayListUuid == playListUuid && x.Kind == k));
        }

        /// <summary>启动期查询：Kind=Beautify 且 Status∈{Running,Downloading}。
        /// Submitting 须用 <see cref="ListPersistedSubmittingBeautify"/> 单独取。</summary>
        public IReadOnlyList<AiBeautifyPageEntity> ListPersistedRunningBeautify()
        {
            // ToList runs the query before returning, so callers get a fixed snapshot.
            return Select(
                    (Expression<Func<AiBeautifyPageEntity, bool>>)(x =>
                        x.Kind == AiPageFeatureKind.Beautify &&
                        (x.BeautifyStatus == BeautifyStatus.Running || x.BeautifyStatus == BeautifyStatus.Downloading)))
                .ToList();
        }

        /// <summary>
        /// 启动期额外查询：Kind=Beautify 且 Status=Submitting。
        /// </summary>
        public IReadOnlyList<AiBeautifyPageEntity> ListPersistedSubmittingBeautify()
        {
            return Select(
                    (Expression<Func<AiBeautifyPageEntity, bool>>)(x =>
                        x.Kind == AiPageFeatureKind.Beautify && x.BeautifyStatus == BeautifyStatus.Submitting))
                .ToList();
        }

        /// <summary>删除某 PlayList 下全部记录（节目删除时连带清理）。</summary>
        public bool DeleteByPlayList(string playListUuid)
        {
            if (string.IsNullOrWhiteSpace(playListUuid))
                throw new ArgumentException("节目 UUID 不能为空。", nameof(playListUuid));
            // Filters on PlayListUuid alone, so rows of every kind for that playlist are deleted.
            return Delete(
                (Expression<Func<AiBeautifyPageEntity, bool>>)(x => x.PlayListUuid == playListUuid));
        }

        /// <summary>置 Read（仅把处于未读终态的行翻成已读，None/美化中 行不变）。</summary>
        public int MarkAiNotifyRead(string playListUuid, string pageUuid,
            AiPageFeatureKind kind = AiPageFeatureKind.Beautify)
        {
            // Blank ids return 0 without touching the database, unlike the throwing checks
            // elsewhere.
            if (string.IsNullOrWhiteSpace(playListUuid) || string.IsNullOrWhiteSpace(pageUuid))
                return 0;

            var key = AiBeautifyPageKey.Make(playListUuid, pageUuid, kind);
            // Only SucceededUnread or FailedUnread rows change, so a second call on the same row
            // changes nothing.
            return ExecuteWriteSql(@"
UPDATE AiBeautifyPage
SET AiNotifyState = @Read, UpdateTime = @UpdateTime
WHERE PlayListUuid_PageUuid = @RowKey
  AND AiNotifyState IN (@SucceededUnread, @FailedUnread);",
                new
                {
                    Read = (int)AiNotifyState.Read,
                    UpdateTime = DateTime.Now,
                    RowKey = key,
                    SucceededUnread = (int)AiNotifyState.SucceededUnread,
                    FailedUnread = (int)AiNotifyState.FailedUnread
                });
        }

        /// <summary>
        /// 将取消成功的美化回滚为 Ready 态（TaskId=NULL, CanRevertToOriginal=入参）。
        /// 允许 Running / Downloading（TaskId 匹配）或 Submitting（TaskId 为空）切回；其它状态不变。
        /// 行不存在 → 返回 0。
        /// </summary>
        public int RestoreCancelledToReady(string playListUuid, string pageUuid, string cloudTaskId, int restoreCanRevert)
        {
            if (string.IsNullOrWhiteSpace(playListUuid) || string.IsNullOrWhiteSpace(pageUuid))
                return 0;

            // Uses the two-argument Make, so only the Beautify row is addressed; the Kind
            // condition in the SQL checks the same thing again.
            var key = AiBeautifyPageKey.Make(playListUuid, pageUuid);
            // In SQL, TaskId = NULL never holds, so a null cloudTaskId can match only the
            // Submitting branch. A Running or Downloading row whose TaskId differs is left
            // untouched.
            return ExecuteWriteSql(@"
UPDATE AiBeautifyPage
SET BeautifyStatus = @Ready,
    TaskId = NULL,
    CanRevertToOriginal = @CanRevert,
    UpdateTime = @UpdateTime
WHERE PlayListUuid_PageUuid = @RowKey
  AND (
        (TaskId = @TaskId AND BeautifyStatus IN (@Running, @Downloading))
     OR (TaskId IS NULL AND BeautifyStatus = @Submitting)
      )
  AND Kind = @Kind;",
                new
                {
                    Ready = (int)BeautifyStatus.Ready,
                    CanRevert = restoreCanRevert,
                    UpdateTime = DateTime.Now,
                    RowKey = key,
                    TaskId = cloudTaskId,
                    Running = (int)BeautifyStatus.Running,
                    Downloading = (int)BeautifyStatus.Downloading,
                    Submitting = (int)BeautifyStatus.Submitting,
                    Kind = (int)AiPageFeatureKind.Beautify
                });
        }

        /// <summary>
        /// 将某节目下全部 Beautify 行的 CanRevertToOriginal 置 0（不碰 BeautifyStatus）。
        /// </summary>
        public int MarkAllByPlayList(string playListUuid)
        {
            if (string.IsNullOrWhiteSpace(playListUuid))
                throw new ArgumentException("节目 UUID 不能为空。", nameof(playListUuid));

            // Touches every Beautify row of the playlist whatever its status, and never rows of
            // other kinds.
            return ExecuteWriteSql(@"
UPDATE AiBeautifyPage
SET CanRevertToOriginal = @CanRevert, UpdateTime = @UpdateTime
WHERE PlayListUuid = @PlayListUuid AND Kind = @Kind;",
                new
                {
                    CanRevert = 0,
                    UpdateTime = DateTime.Now,
                    PlayListUuid = playListUuid,
                    Kind = (int)AiPageFeatureKind.Beautify
                });
        }

        /// <summary>统计 PageImageMd5 == md5 且有效的行数。</summary>
        public int CountByPageImageMd5(string md5LowerHex)
        {
            if (string.IsNullOrWhiteSpace(md5LowerHex))
                return 0;

            // Trimmed and lowercased as NormalizeMd5LowerHex does, so differently cased input
            // counts the same rows. FirstOrDefault yields 0 if nothing comes back.
            string normalized = md5LowerHex.Trim().ToLowerInvariant();
            return QueryBySql<int>(@"
SELECT COUNT(1) FROM AiBeautifyPage
WHERE PageImageMd5 = @Md5 AND State = @State;",
                new { Md5 = normalized, State = DbRowActiveState }).FirstOrDefault();
        }
    }
}
