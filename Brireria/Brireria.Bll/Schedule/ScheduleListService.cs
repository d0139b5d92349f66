/*
 * Converts schedules between the Schedule table entity and ScheduleData. Each loaded schedule gets
 * its constraints and total file size from Schedule2PlaylistManager. Reads build full ScheduleData
 * objects, while writes store only the entity columns; constraints are written separately through
 * the manager. A copy inserts the schedule row before its constraints, and a delete removes the
 * constraints before the row.
 */
using BLL.Program;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Entity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brireria.Bll.Schedule
{
    /// <summary>
    /// 排期列表服务：排期存在 Schedule 表，节目约束存在 Schedule2Playlist 表
    /// </summary>
    public class ScheduleListService : NormalSingleton<ScheduleListService>
    {
        /// <summary>
        /// Owned by the singleton, so one data-access object serves every call.
        /// </summary>
        private readonly ScheduleDataAccess _scheduleDataAccess = new ScheduleDataAccess();

        private static Schedule2PlaylistManager Relations => NormalSingleton<Schedule2PlaylistManager>.Instance;

        /// <summary>
        /// 获取所有排期（含节目约束与总大小）
        /// </summary>
        public List<ScheduleData> GetScheduleDatas()
        {
            // Each schedule costs two more manager queries in ToScheduleData: one for the size and
            // one for the constraints.
            return _scheduleDataAccess.Select(x => true).Select(ToScheduleData).ToList();
        }

        /// <summary>
        /// 根据排期UUID获取排期，没有时为 null
        /// </summary>
        public ScheduleData? GetScheduleDataByUuid(string uuid)
        {
            if (string.IsNullOrEmpty(uuid))
            {
                return null;
            }
            ScheduleEntity entity = _scheduleDataAccess.SelectByPrimaryKey(uuid);
            return entity == null ? null : ToScheduleData(entity);
        }

        /// <summary>
        /// 更新排期的名称与分辨率（节目约束由 Schedule2PlayListService 逐条保存）
        /// </summary>
        public bool UpdateScheduleData(ScheduleData data)
        {
            // ToEntity carries Uuid, Name, Width, Height and CreatedTime. Constraints and update
            // time are not written by this call.
            return _scheduleDataAccess.Update(ToEntity(data));
        }

        /// <summary>
        /// 复制排期：传入的对象换上新的 UUID 与创建时间后存为新排期，节目约束随之复制
        /// </summary>
        public bool CopyScheduleData(ref ScheduleData scheduleData)
        {
            // The caller's object is changed in place, so after the call it holds the new uuid and
            // creation time.
            scheduleData.Uuid = Guid.NewGuid().ToString();
            scheduleData.DesktopCreateTime = DateTime.Now;
            // A null insert result means the row was not stored, and no constraints are written.
            if (_scheduleDataAccess.Insert(ToEntity(scheduleData)) == null)
            {
                return false;
            }
            foreach (Schedule2Playlist relation in scheduleData.RelationList)
            {
                // Each constraint gets its own uuid and is bound to the new schedule; the list's
                // objects are changed in place.
                relation.Uuid = Guid.NewGuid().ToString();
                relation.ScheduleUuid = scheduleData.Uuid;
                if (!Relations.AddScheduleRelation(relation))
                {
                    // Stops at the first failed constraint. The schedule row and any constraints
                    // already added stay stored.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 查询排期名称是否存在（区分大小写）
        /// </summary>
        public bool CheckScheduleNameIsExists(string name)
        {
            return _scheduleDataAccess.Select(x => x.Name == name).Any();
        }

        /// <summary>
        /// 检查排期里是否没有节目
        /// </summary>
        public bool CheckScheduleIsNull(string uuid)
        {
            // An empty uuid counts as a schedule with no programs.
            return string.IsNullOrEmpty(uuid) || Relations.QueryScheduleRelationsByScheduleUuid(uuid).Count == 0;
        }

        /// <summary>
        /// 删除排期及其节目约束
        /// </summary>
        public bool DeleteScheduleData(string uuid)
        {
            if (string.IsNullOrEmpty(uuid))
            {
                return false;
            }
            // Constraints are removed first so that none point at a removed schedule. The return
            // value reflects only the schedule delete.
            Relations.DeleteScheduleRelations(uuid);
            return _scheduleDataAccess.Delete(x => x.Uuid == uuid);
        }

        /// <summary>
        /// 创建默认排期，名称按已有“新建排期N”的最大序号加一
        /// </summary>
        public bool CreateDefaultScheduleData(int width, int height, out ScheduleData scheduleData)
        {
            NLogHelper.LogInfo("创建排期CreateDefaultScheduleData");
            string baseName = ResourceDictionaryManager.GetResource("Schedule_New");
            // A name that does not start with the base, or whose remainder is not an integer,
            // counts as 0. With base+3 and base+10 stored the new name is base+11; with neither it
            // is base+1.
            int maxNumber = _scheduleDataAccess.Select(x => true)
                .Select(x => x.Name != null && x.Name.StartsWith(baseName) && int.TryParse(x.Name.Substring(baseName.Length), out int num) ? num : 0)
                .DefaultIfEmpty(0)
                .Max();
            scheduleData = new ScheduleData
            {
                Uuid = Guid.NewGuid().ToString(),
                Name = baseName + (maxNumber + 1),
                Width = width,
                Height = height,
            };
            // A null insert result means failure; scheduleData is set for the caller either way.
            return _scheduleDataAccess.Insert(ToEntity(scheduleData)) != null;
        }

        /// <summary>
        /// 排期里节目文件的总大小（字节）
        /// </summary>
        public long GetScheduleTotalFileSize(string uuid)
        {
            // The sum comes from the constraint manager, not from the Schedule row.
            return Relations.QueryScheduleFileSizeSum(uuid);
        }

        /// <summary>
        /// 取排期里的节目（按约束顺序，同一节目一次）。排期没有节目或有节目已不存在时返回 false。
        /// </summary>
        public bool GetPlaylistByScheduleModel(ScheduleData scheduleModel, DeviceModel deviceModel, out List<PlayListData>? playListDatas)
        {
            playListDatas = null;
            // With no constraints there is nothing to resolve, and the out list stays null.
            if (scheduleModel?.RelationList == null || scheduleModel.RelationList.Count == 0)
            {
                return false;
            }
            var list = new List<PlayListData>();
            foreach (string playlistUuid in scheduleModel.RelationList.Select(x => x.PlaylistUuid).Distinct())
            {
                PlayListData? playListData = PlayListService.Instance.GetPlayListDataByUuid(playlistUuid);
                if (playListData == null)
                {
                    NLogHelper.LogError(LogModuleType.Program, $"排期 {scheduleModel.Name} 中的节目不存在：{playlistUuid}，设备：{deviceModel?.Sn}");
                    // The first missing playlist ends the call with playListDatas still null, so a
                    // partly resolved list is never returned.
                    return false;
                }
                list.Add(playListData);
            }
            playListDatas = list;
            return true;
        }

        /// <summary>
        /// FileSize and RelationList come from the manager, not from the entity.
        /// </summary>
        private static ScheduleData ToScheduleData(ScheduleEntity entity) => new ScheduleData
        {
            Uuid = entity.Uuid,
            Name = entity.Name,
            Width = entity.Width,
            Height = entity.Height,
            DesktopCreateTime = entity.CreatedTime,
            DesktopUpdateTime = entity.UpdateTime,
            FileSize = Relations.QueryScheduleFileSizeSum(entity.Uuid),
            RelationList = Relations.QueryScheduleRelationsByScheduleUuid(entity.Uuid),
        };

        /// <summary>
        /// Update time, file size and constraints are not mapped onto the entity.
        /// </summary>
        private static ScheduleEntity ToEntity(ScheduleData data) => new ScheduleEntity
        {
            Uuid = data.Uuid,
            Name = data.Name,
            Width = data.Width,
            Height = data.Height,
            CreatedTime = data.DesktopCreateTime,
        };
    }
}
