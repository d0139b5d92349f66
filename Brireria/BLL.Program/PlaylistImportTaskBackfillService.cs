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
    /// Backfill import_task_status for playlists (pending marker -1).
    /// Reuses PlayListData.ImportBySn/ImportTaskStatus/ImportTaskFailCode, missing JSON fields => 0.
    /// </summary>
    public sealed class PlaylistImportTaskBackfillService
    {
        public const int BatchSize = 50;

        /// <summary>Pending marker for rows not yet backfilled.</summary>
        public const int ImportTaskStatusNotBackfilled = -1;

        private static PlaylistImportTaskBackfillService _instance;
        /// <summary>
        /// Created lazily on first access to Instance; all callers share this one instance and its
        /// data-access object.
        /// </summary>
        public static PlaylistImportTaskBackfillService Instance => _instance ??= new PlaylistImportTaskBackfillService();

        private readonly PlaylistDataAccess _dataAccess = new PlaylistDataAccess();

        private PlaylistImportTaskBackfillService()
        {
        }

        public bool NeedBackfill()
        {
            return _dataAccess.CountPendingImportTaskBackfill() > 0;
        }

        /// <summary>
        /// Sync cheap check: start background run when SharePreference does not record done.
        /// Background Run() still verifies DB is empty.
        /// </summary>
        public bool ShouldStartBackfillWithoutDbCount()
        {
            // Only the key's presence is checked, so any stored value counts as done. The database
            // is not consulted here; Run re-checks it.
            return !SharePreference.GetInstance("EvtavoSharePreference.json").TryGetValue("PlaylistImportTaskBackfillDone", out _);
        }

        /// <summary>
        /// Batch backfill until no rows remain with import_task_status = -1.
        /// Malformed JSON keeps -1 for next run.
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
                    // Skipped rows keep the -1 marker, so later fetches return them again.
                    var batch = _dataAccess.FetchPendingImportTaskBatch(BatchSize + skippedUuids.Count);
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

                        if (!TryExtractImportTaskColumns(row.PlaylistJson,
                            out var importBySn,
                            out var importTaskStatus,
                            out var importTaskFailCode))
                        {
                            skippedUuids.Add(row.Uuid);
                            skippedInBatch++;
                            totalSkipped++;
                            NLogHelper.LogWarn(LogModuleType.Database,
                                $"Playlist import-task backfill: skip uuid={row.Uuid}, keep ImportTaskStatus={ImportTaskStatusNotBackfilled}");
                            continue;
                        }

                        // A row counts as updated only when the update reports an affected row.
                        // Zero counts as neither updated nor skipped.
                        if (_dataAccess.UpdateImportTaskColumns(row.Uuid, importBySn, importTaskStatus, importTaskFailCode) > 0)
                        {
                            updatedInBatch++;
                            totalUpdated++;
                        }
                    }

                    NLogHelper.LogInfo(LogModuleType.DatabaseDebug,
                        $"[PerfTiming][ImportTaskBackfill] batch={batchIndex} rows={batch.Count} updated={updatedInBatch} skipped={skippedInBatch} elapsedMs={batchSw.ElapsedMilliseconds} totalUpdated={totalUpdated}");

                    // Without this exit, a batch where no row could be extracted or written would
                    // be fetched again unchanged, and the loop would never end. Skipped rows keep
                    // reappearing, so the fetch is widened by their count and they are not retried;
                    // once only they remain, no batch makes progress and this exit is reached.
                    if (updatedInBatch == 0 && skippedInBatch == 0)
                    {
                        NLogHelper.LogError(LogModuleType.Database,
                            $"Playlist import-task backfill stalled: batch={batchIndex} had {batch.Count} pending rows but none updated");
                        return false;
                    }
                }

                // An empty fetch is not taken as proof of completion; the flag is written only
                // when a fresh count is also zero.
                if (_dataAccess.CountPendingImportTaskBackfill() > 0)
                {
                    NLogHelper.LogWarn(LogModuleType.Database,
                        $"Playlist import-task backfill incomplete: pending rows remain, updated={totalUpdated} skipped={totalSkipped}");
                    return false;
                }

                // Once this is written, ShouldStartBackfillWithoutDbCount returns false.
                SharePreference.GetInstance("EvtavoSharePreference.json").SetValue("PlaylistImportTaskBackfillDone", "1");
                NLogHelper.LogInfo(LogModuleType.DatabaseDebug,
                    $"[PerfTiming][ImportTaskBackfill] complete elapsedMs={totalSw.ElapsedMilliseconds} totalUpdated={totalUpdated} skipped={totalSkipped}");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception ends the run without the flag; rows already written keep their
                // values.
                NLogHelper.LogError(LogModuleType.Database, "Playlist import-task backfill failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Extract import_task fields from play_json using PlayListData mapping.
        /// Missing/empty JSON body => 0/0/0 (no fail). Malformed JSON => false (keep -1).
        /// </summary>
        public static bool TryExtractImportTaskColumns(
            string playlistJson,
            out string importBySn,
            out int importTaskStatus,
            out int importTaskFailCode)
        {
            // These defaults are what a row gets when the JSON is empty, deserializes to null, or
            // lacks the fields: empty serial, status 0, fail code 0.
            importBySn = string.Empty;
            importTaskStatus = 0;
            importTaskFailCode = 0;

            // Unlike the file-size job, empty JSON counts as success here. The row is written with
            // the defaults and leaves the pending set.
            if (string.IsNullOrWhiteSpace(playlistJson))
            {
                return true;
            }

            try
            {
                var playbill = iJsonConvert.DeserializeObject<PlayListData>(playlistJson);
                // A null result still returns true, so the row receives the defaults.
                if (playbill != null)
                {
                    // A null serial is stored as an empty string, so this method never yields null
                    // for the column.
                    importBySn = playbill.ImportBySn ?? string.Empty;
                    importTaskStatus = playbill.ImportTaskStatus;
                    importTaskFailCode = playbill.ImportTaskFailCode;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Only a deserialization exception keeps the row at -1 for a later run.
                NLogHelper.LogWarn(LogModuleType.Database,
                    "Playlist import-task backfill: extract failed. " + ex.Message);
                return false;
            }
        }
    }
}
