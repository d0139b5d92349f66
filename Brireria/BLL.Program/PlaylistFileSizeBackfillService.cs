using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BLL.Program
{
    /// <summary>
    /// Backfill own_file_size for existing playlists whose value is still NULL.
    /// Reuses PlayListData.UpdateOwnFileSize.
    /// </summary>
    public sealed class PlaylistFileSizeBackfillService
    {
        public const int BatchSize = 50;

        /// <summary>
        /// Created lazily on first access to Instance; all callers share this one instance and its
        /// data-access object.
        /// </summary>
        private static PlaylistFileSizeBackfillService _instance;
        public static PlaylistFileSizeBackfillService Instance => _instance ??= new PlaylistFileSizeBackfillService();

        private readonly PlaylistDataAccess _dataAccess = new PlaylistDataAccess();

        private PlaylistFileSizeBackfillService()
        {
        }

        public bool NeedBackfill()
        {
            return _dataAccess.CountPendingOwnFileSizeBackfill() > 0;
        }

        /// <summary>
        /// Sync cheap check: start background run when SharePreference does not record done.
        /// Background Run() still verifies DB is empty.
        /// </summary>
        public bool ShouldStartBackfillWithoutDbCount()
        {
            // Only the key's presence is checked, so any stored value counts as done. The database
            // is not consulted here; Run re-checks it.
            return !SharePreference.GetInstance("EvtavoSharePreference.json").TryGetValue("PlaylistOwnFileSizeBackfillDone", out _);
        }

        /// <summary>
        /// Batch backfill until no rows remain with own_file_size IS NULL.
        /// Failed rows keep NULL for future runs.
        /// Completion is flagged only when every pending row was persisted (not merely fetched).
        /// </summary>
        public bool Run()
        {
            var totalSw = Stopwatch.StartNew();
            var batchIndex = 0;
            var totalUpdated = 0;
            var totalSkipped = 0;
            var skippedUuids = new HashSet<string>();
            try
            {
                while (true)
                {
                    // The loop relies on this fetch returning only rows still pending. A row
                    // leaves that set only through UpdateOwnFileSize, so skipped rows come back in
                    // later batches.
                    var batch = _dataAccess.FetchPendingOwnFileSizeBatch(BatchSize + skippedUuids.Count);
                    if (batch.Count == 0)
                    {
                        break;
                    }

                    batchIndex++;
                    var batchSw = Stopwatch.StartNew();
                    var updatedInBatch = 0;
                    var skippedInBatch = 0;

                    foreach (var row in batch)
                    {
                        if (skippedUuids.Contains(row.Uuid))
                        {
                            continue;
                        }

                        if (!TryComputeOwnFileSize(row.PlaylistJson, out var ownFileSize))
                        {
                            skippedUuids.Add(row.Uuid);
                            skippedInBatch++;
                            totalSkipped++;
                            NLogHelper.LogWarn(LogModuleType.Database,
                                $"Playlist ownfilesize backfill: skip uuid={row.Uuid}, keep NULL");
                            continue;
                        }

                        // A row counts as updated only when the update reports an affected row.
                        // Zero counts as neither updated nor skipped.
                        if (_dataAccess.UpdateOwnFileSize(row.Uuid, ownFileSize) > 0)
                        {
                            updatedInBatch++;
                            totalUpdated++;
                        }
                    }

                    NLogHelper.LogInfo(LogModuleType.DatabaseDebug,
                        $"[PerfTiming][OwnFileSizeBackfill] batch={batchIndex} rows={batch.Count} updated={updatedInBatch} skipped={skippedInBatch} elapsedMs={batchSw.ElapsedMilliseconds} totalUpdated={totalUpdated}");

                    // Without this exit, a batch where no row could be computed or written would
                    // be fetched again unchanged, and the loop would never end. Skipped rows keep
                    // reappearing, so the fetch is widened by their count and they are not retried;
                    // once only they remain, no batch makes progress and this exit is reached.
                    if (updatedInBatch == 0 && skippedInBatch == 0)
                    {
                        NLogHelper.LogError(LogModuleType.Database,
                            $"Playlist ownfilesize backfill stalled: batch={batchIndex} had {batch.Count} pending rows but none updated");
                        return false;
                    }
                }

                // An empty fetch is not taken as proof of completion; the flag is written only
                // when a fresh count is also zero.
                if (_dataAccess.CountPendingOwnFileSizeBackfill() > 0)
                {
                    NLogHelper.LogWarn(LogModuleType.Database,
                        $"Playlist ownfilesize backfill incomplete: pending rows remain, updated={totalUpdated} skipped={totalSkipped}");
                    return false;
                }

                // Once this is written, ShouldStartBackfillWithoutDbCount returns false.
                SharePreference.GetInstance("EvtavoSharePreference.json").SetValue("PlaylistOwnFileSizeBackfillDone", "1");
                NLogHelper.LogInfo(LogModuleType.DatabaseDebug,
                    $"[PerfTiming][OwnFileSizeBackfill] complete elapsedMs={totalSw.ElapsedMilliseconds} totalUpdated={totalUpdated} skipped={totalSkipped}");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception ends the run without the flag. Rows already written keep their
                // values and are not fetched again.
                NLogHelper.LogError(LogModuleType.Database, "Playlist ownfilesize backfill failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Converts play_json to PlayListData and computes its own file size.
        /// Empty JSON or a conversion error => false (keep NULL); an unparsable size => 0.
        /// </summary>
        public static bool TryComputeOwnFileSize(string playlistJson, out long ownFileSize)
        {
            ownFileSize = 0;
            // Empty or whitespace JSON keeps the column NULL, so the row stays pending.
            if (string.IsNullOrWhiteSpace(playlistJson))
            {
                return false;
            }

            try
            {
                // This entity exists only to feed the converter; its random Uuid is not the
                // database row's.
                var rowForConvert = new Brireria.Core.Program.Models.Entity.PlaylistEntity
                {
                    Uuid = Guid.NewGuid().ToString(),
                    PlaylistJson = playlistJson,
                    ProgramType = ProgramType.PlayList
                };
                var playbill = Brireria.Core.Program.Convert.ConvertPlayListData.ToPlayListData(rowForConvert);
                playbill.UpdateOwnFileSize();
                if (playbill.OwnFileSize == "0")
                {
                    ownFileSize = 0;
                    return true;
                }

                if (long.TryParse(playbill.OwnFileSize, out var parsed))
                {
                    ownFileSize = parsed;
                    return true;
                }

                // A size that is not a number is stored as 0 and reported as success, so the row
                // leaves the pending set.
                ownFileSize = 0;
                return true;
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(LogModuleType.Database,
                    "Playlist ownfilesize backfill: compute failed. " + ex.Message);
                return false;
            }
        }
    }
}
