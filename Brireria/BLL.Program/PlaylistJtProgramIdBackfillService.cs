using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BLL.Program
{
    /// <summary>
    /// Backfill jt_program_id for playlists (pending marker -1).
    /// Reuses JtPlayListData.JTProgramId; missing JSON or invalid field => 1.
    /// </summary>
    public sealed class PlaylistJtProgramIdBackfillService
    {
        public const int BatchSize = 50;

        private static PlaylistJtProgramIdBackfillService _instance;
        /// <summary>
        /// Created lazily on first access to Instance; all callers share this one instance and its
        /// data-access object.
        /// </summary>
        public static PlaylistJtProgramIdBackfillService Instance => _instance ??= new PlaylistJtProgramIdBackfillService();

        private readonly PlaylistDataAccess _dataAccess = new PlaylistDataAccess();

        private PlaylistJtProgramIdBackfillService()
        {
        }

        public bool NeedBackfill()
        {
            return _dataAccess.CountPendingJtProgramIdBackfill() > 0;
        }

        /// <summary>
        /// Sync cheap check: start background run when SharePreference does not record done.
        /// Background Run() still verifies DB is empty.
        /// </summary>
        public bool ShouldStartBackfillWithoutDbCount()
        {
            // Only the key's presence is checked, so any stored value counts as done. The database
            // is not consulted here; Run re-checks it.
            return !SharePreference.GetInstance("EvtavoSharePreference.json").TryGetValue("PlaylistJtProgramIdBackfillDone", out _);
        }

        /// <summary>
        /// Batch backfill until no rows remain with jt_program_id = -1.
        /// Invalid field sets 1; malformed JSON leaves the row at -1.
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
                    var batch = _dataAccess.FetchPendingJtProgramIdBatch(BatchSize + skippedUuids.Count);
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

                        // Only a deserialization exception returns false; every other case writes
                        // a value of at least 1.
                        if (!TryExtractJtProgramId(row.PlaylistJson, out var jtProgramId))
                        {
                            skippedUuids.Add(row.Uuid);
                            skippedInBatch++;
                            totalSkipped++;
                            NLogHelper.LogWarn(LogModuleType.Database,
                                $"Playlist JTProgramId backfill: skip uuid={row.Uuid}, keep JTProgramId=-1");
                            continue;
                        }

                        // A row counts as updated only when the update reports an affected row.
                        // Zero counts as neither updated nor skipped.
                        if (_dataAccess.UpdateJtProgramId(row.Uuid, jtProgramId) > 0)
                        {
                            updatedInBatch++;
                            totalUpdated++;
                        }
                    }

                    NLogHelper.LogInfo(LogModuleType.DatabaseDebug,
                        $"[PerfTiming][JtProgramIdBackfill] batch={batchIndex} rows={batch.Count} updated={updatedInBatch} skipped={skippedInBatch} elapsedMs={batchSw.ElapsedMilliseconds} totalUpdated={totalUpdated}");

                    // Without this exit, a batch where no row could be parsed or written would be
                    // fetched again unchanged, and the loop would never end. Rows with malformed
                    // JSON keep reappearing, so the fetch is widened by their count and they are not
                    // retried; once only they remain, no batch makes progress and this exit is reached.
                    if (updatedInBatch == 0 && skippedInBatch == 0)
                    {
                        NLogHelper.LogError(LogModuleType.Database,
                            $"Playlist JTProgramId backfill stalled: batch={batchIndex} had {batch.Count} pending rows but none updated");
                        return false;
                    }
                }

                // An empty fetch is not taken as proof of completion; the flag is written only
                // when a fresh count is also zero.
                if (_dataAccess.CountPendingJtProgramIdBackfill() > 0)
                {
                    NLogHelper.LogWarn(LogModuleType.Database,
                        $"Playlist JTProgramId backfill incomplete: pending rows remain, updated={totalUpdated} skipped={totalSkipped}");
                    return false;
                }

                // Once this is written, ShouldStartBackfillWithoutDbCount returns false.
                SharePreference.GetInstance("EvtavoSharePreference.json").SetValue("PlaylistJtProgramIdBackfillDone", "1");
                NLogHelper.LogInfo(LogModuleType.DatabaseDebug,
                    $"[PerfTiming][JtProgramIdBackfill] complete elapsedMs={totalSw.ElapsedMilliseconds} totalUpdated={totalUpdated} skipped={totalSkipped}");
                return true;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Database, "Playlist JTProgramId backfill failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Extract JTProgramId from play_json.
        /// Missing JSON => 1; invalid field (&lt;1) => 1; valid (&gt;=1) => value; malformed JSON => false.
        /// </summary>
        public static bool TryExtractJtProgramId(string playlistJson, out int jtProgramId)
        {
            // 1 is the fallback for empty JSON, a null result, and any id below 1. For example,
            // JTProgramId 0 or -1 in the JSON stores 1, while 7 stores 7.
            jtProgramId = 1;
            if (string.IsNullOrWhiteSpace(playlistJson))
            {
                return true;
            }

            try
            {
                var jt = iJsonConvert.DeserializeObject<JtPlayListData>(playlistJson);
                // Because of this floor, the stored value is never the -1 pending marker, so every
                // row that parses leaves the pending set.
                if (jt != null && jt.JTProgramId >= 1)
                {
                    jtProgramId = jt.JTProgramId;
                }

                return true;
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(LogModuleType.Database,
                    "Playlist JTProgramId backfill: extract failed. " + ex.Message);
                return false;
            }
        }
    }
}
