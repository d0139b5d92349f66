/*
 * Stores and loads programs, and records the program each device was last linked to. Programs pass
 * through ConvertPlayListData in both directions: rows read from the playlist table become
 * PlayListData, and PlayListData becomes an entity before each insert or update. The device link
 * table keeps one row per serial number, written by a read-then-insert-or-update step. Each
 * manager instance creates its own two data access objects when it is built.
 */
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Core.Device.DAL.DBModel;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using System.Collections.Generic;
using System.Linq;

namespace Brireria.Core.Program.Models;

/// <summary>
/// 节目的存取（Playlist 表），以及设备最近关联的节目（DeviceRelatedPrograms 表）
/// </summary>
public class PlayListManager
{
    private readonly PlaylistDataAccess _playlistDataAccess = new PlaylistDataAccess();

    private readonly DataAccessBase<DeviceRelatedProgramsEntity> _deviceRelatedProgramsAccess = new DataAccessBase<DeviceRelatedProgramsEntity>();

    /// <summary>
    /// 所有节目（完整数据）
    /// </summary>
    public List<PlayListData> QueryPlayLists()
    {
        // The always-true predicate selects every row, and each row is converted to full program
        // data.
        return _playlistDataAccess.Select(x => true).Select(ConvertPlayListData.ToPlayListData).ToList();
    }

    /// <summary>
    /// 某类节目（完整数据）
    /// </summary>
    public List<PlayListData> QueryPlayListsByProgramType(ProgramType programType)
    {
        // Only the ProgramType column is filtered on; the conversion is the same as in
        // QueryPlayLists.
        return _playlistDataAccess.Select(x => x.ProgramType == programType).Select(ConvertPlayListData.ToPlayListData).ToList();
    }

    /// <summary>
    /// 某类节目的列表字段，新的在前
    /// </summary>
    public List<PlayListData> QueryPlayListMetaList(ProgramType programType)
    {
        return _playlistDataAccess.QueryPlayListMetaList(programType);
    }

    /// <summary>
    /// 按 UUID 取节目，没有时为 null
    /// </summary>
    public PlayListData QueryPlayList(string uuid)
    {
        var entity = _playlistDataAccess.SelectByPrimaryKey(uuid);
        // Null when no row has this key, so callers must check before use.
        return entity == null ? null : ConvertPlayListData.ToPlayListData(entity);
    }

    public bool AddPlayList(PlayListData data)
    {
        // The insert counts as successful when the data access returns a non-null value.
        return _playlistDataAccess.Insert(ConvertPlayListData.ToPlaylistEntity(data)) != null;
    }

    public bool ModifyPlayList(PlayListData data)
    {
        return _playlistDataAccess.Update(ConvertPlayListData.ToPlaylistEntity(data));
    }

    public bool DeletePlayList(string uuid)
    {
        // Deletes by matching Uuid and returns the data access result as it stands.
        return _playlistDataAccess.Delete(x => x.Uuid == uuid);
    }

    /// <summary>
    /// 记下设备最近关联的节目（每台设备一行）
    /// </summary>
    public bool UpdateDeviceRelatedProgram(string sn, string programId, int programType = 0)
    {
        var entity = new DeviceRelatedProgramsEntity { Sn = sn, ProgramId = programId, ProgramType = programType };
        // The key is looked up first to choose insert or update, so a second call for the same sn
        // replaces ProgramId and ProgramType instead of adding another row.
        return _deviceRelatedProgramsAccess.SelectByPrimaryKey(sn) == null
            ? _deviceRelatedProgramsAccess.Insert(entity) != null
            : _deviceRelatedProgramsAccess.Update(entity);
    }

    public DeviceRelatedProgramsEntity QueryDeviceRelatedProgram(string sn)
    {
        // Returns the raw entity, not converted data, and null when the device has no row yet.
        return _deviceRelatedProgramsAccess.SelectByPrimaryKey(sn);
    }
}
