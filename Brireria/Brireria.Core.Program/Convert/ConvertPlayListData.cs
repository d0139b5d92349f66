/*
 * Converts between PlayListData and PlaylistEntity rows. The whole playlist round-trips through
 * PlaylistJson with Json.NET, and selected fields are also copied into their own columns. On read,
 * the row's Uuid, type and times overwrite whatever the JSON held.
 */
using Newtonsoft.Json;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Entity;

namespace Brireria.Core.Program.Convert;

/// <summary>
/// 节目与 Playlist 表行的互转：整个节目存为 PlaylistJson，列表要用的字段另存成列
/// </summary>
public static class ConvertPlayListData
{
    /// <summary>
    /// 由 PlaylistJson 还原节目；JT 节目还原为 JtPlayListData。键、类型与时间以行上的为准。
    /// </summary>
    public static PlayListData ToPlayListData(PlaylistEntity entity)
    {
        string json = entity.PlaylistJson ?? string.Empty;
        // The row's ProgramType decides the concrete type. When deserializing yields null, a plain
        // PlayListData is used, even for a JT program type.
        PlayListData data = (entity.ProgramType.IsJtProgram()
            ? JsonConvert.DeserializeObject<JtPlayListData>(json)
            : JsonConvert.DeserializeObject<PlayListData>(json)) ?? new PlayListData();
        // The row's values win, so JSON that disagrees cannot change the key, the type or the
        // timestamps.
        data.Uuid = entity.Uuid;
        data.ProgramType = entity.ProgramType;
        data.DesktopCreatetime = entity.CreatedTime;
        data.DesktopUpdatetime = entity.UpdateTime;
        return data;
    }

    /// <summary>
    /// 节目转为表行，时长、自身大小、JT 节目号与导入字段按当前节目填好（不留待回填）
    /// </summary>
    public static PlaylistEntity ToPlaylistEntity(PlayListData data)
    {
        // Playlists that are not JtPlayListData store a JTProgramId of 1. OwnFileSize is computed
        // by the data object from itself.
        return new PlaylistEntity
        {
            Uuid = data.Uuid,
            Name = data.Name,
            PickPolicy = data.PickPolicy,
            Width = data.Width,
            Height = data.Height,
            Thumbpath = data.Thumbpath,
            Desc = data.Desc,
            RisplayScreen = data.RisplayScreen,
            Series = data.Series,
            Equipment = data.Equipment,
            ProgramType = data.ProgramType,
            // 时长先算：计算会回写页面的 CalculatedDuration，随后一并存入 JSON
            TotalDuration = Utils.GetTotalDurationByPlayListData(data),
            PlaylistJson = JsonConvert.SerializeObject(data),
            JTProgramId = (data as JtPlayListData)?.JTProgramId ?? 1,
            OwnFileSize = data.GetOwnFileSize(data),
            ImportBySn = data.ImportBySn,
            ImportTaskStatus = data.ImportTaskStatus,
            ImportTaskFailCode = data.ImportTaskFailCode,
            CreatedTime = data.DesktopCreatetime,
        };
    }
}
