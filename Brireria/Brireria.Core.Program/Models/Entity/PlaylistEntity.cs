/*
 * Maps a program to a table row keyed by Uuid. ProgramType is stored as the enum, so aliases such
 * as Normal and PLAYLIST save the same value, 1. New rows start with -1 in the pending columns and
 * null in OwnFileSize.
 */
using System.ComponentModel.DataAnnotations;
using Brireria.Core.Program.Model.Data;
using DB.DAL.DBModels;

namespace Brireria.Core.Program.Models.Entity;

/// <summary>
/// Playlist 表的一行：节目的扁平字段加整份 PlaylistJson。
/// TotalDuration、JTProgramId、ImportTaskStatus、ImportTaskFailCode 为 -1、ownfilesize 为 NULL 表示待回填。
/// </summary>
public class PlaylistEntity : DBBaseEntity
{
    [Key]
    public string Uuid { get; set; }

    public string Name { get; set; }

    public string PickPolicy { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }

    public string Thumbpath { get; set; }

    public string Desc { get; set; }

    public string RisplayScreen { get; set; }

    public string Series { get; set; }

    public string Equipment { get; set; }

    /// <summary>
    /// All aliases of one kind save the same integer, so the name written when the row is read back
    /// is not the one the caller chose.
    /// </summary>
    public ProgramType ProgramType { get; set; }

    /// <summary>
    /// 整个节目（PlayListData）的 JSON
    /// </summary>
    public string PlaylistJson { get; set; }

    /// <summary>
    /// Starts at -1, not 0, so a real total of zero milliseconds is not taken for pending.
    /// </summary>
    public long TotalDuration { get; set; } = -1;

    public int JTProgramId { get; set; } = -1;

    /// <summary>
    /// 列名 ownfilesize
    /// </summary>
    public long? OwnFileSize { get; set; }

    public string ImportBySn { get; set; }

    public int ImportTaskStatus { get; set; } = -1;

    public int ImportTaskFailCode { get; set; } = -1;
}
