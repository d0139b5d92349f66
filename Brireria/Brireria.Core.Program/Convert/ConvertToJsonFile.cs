/*
 * Writes every protocol unit of a Planlist to its own file in the target folder and returns the
 * path of the relation file, which is the package entry.
 */
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Models.JsonModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brireria.Core.Program.Convert
{
    /// <summary>
    /// 把发布包的协议文件写到目录
    /// </summary>
    public class ConvertToJsonFile
    {
        /// <summary>
        /// 把关系、方案、播放单、出播时间段与音乐组文件写到 folderPath，返回关系文件（发布包的入口）的路径
        /// </summary>
        public string ExportConvertProtocolToFile(Planlist planlist, string folderPath)
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folderPath);
            // Files are written in this order: relations, solutions, playlists, schedule
            // constraints, then audio lists. Each file is named by its unit's FileName.
            IEnumerable<DesUnit> files = planlist.PlayRelations.Concat(planlist.PlaySolutions).Concat(planlist.Playlists)
                .Concat(planlist.ScheduleConstraints).Concat(planlist.Audiolists);
            foreach (DesUnit unit in files)
            {
                FileManager.WriteToFile(Path.Combine(folderPath, unit.FileName), unit.Protocol);
            }
            // Only the first relation unit counts as the entry. With no relation units,
            // Path.Combine with an empty name returns the folder path itself.
            return Path.Combine(folderPath, planlist.PlayRelations.FirstOrDefault()?.FileName ?? string.Empty);
        }
    }
}
