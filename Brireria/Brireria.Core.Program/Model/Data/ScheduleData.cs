/*
 * Holds a schedule's name, resolution, timestamps, total file size and its playlist constraints.
 * RelationList starts as an empty list, and both timestamps start at the local time the object was
 * built, so a new instance has no null list and no default dates.
 */
using Brireria.Base.Uitls.Models;
using System;
using System.Collections.Generic;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 排期：名称、分辨率与其中的节目约束
    /// </summary>
    public class ScheduleData : ViewModelBase
    {
        public int Id { get; set; }

        public string Uuid { get; set; }

        public string Name { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        /// <summary>
        /// Local time taken when the object is constructed, not when it is saved.
        /// </summary>
        public DateTime DesktopCreateTime { get; set; } = DateTime.Now;

        public DateTime DesktopUpdateTime { get; set; } = DateTime.Now;

        /// <summary>
        /// 排期里节目文件的总大小（字节）
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// 排期里的节目约束
        /// </summary>
        public List<Schedule2Playlist> RelationList { get; set; } = new List<Schedule2Playlist>();
    }
}
