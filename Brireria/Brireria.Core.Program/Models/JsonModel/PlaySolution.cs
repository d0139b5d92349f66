/*
 * Models the play-solution protocol files for Newtonsoft camelCase serialization. PlaysolutionData
 * lists DesPlaySolution tasks with their layout and z-order. PlaySolutionRelation nests one
 * Relation per task; each Relation holds ConstraintsRelation entries, and each of those lists
 * PlaylistRelation targets. All of these are linked by ids and source file names.
 * ScheduleConstraints holds the Constraints time windows.
 */
using Brireria.Core.Program.Model.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel;

/// <summary>
/// 播放方案（play_solution.json）
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class PlaysolutionData
{
    public string Version { get; set; }

    public Source Source { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Newtonsoft writes a Guid as its hyphenated string form.
    /// </summary>
    public Guid Uuid { get; set; }

    /// <summary>
    /// Target and Items have no initializer and are null until set.
    /// </summary>
    public int[] Target { get; set; }

    public string PickType { get; set; }

    public int ItemCount { get; set; }

    public List<DesPlaySolution> Items { get; set; }
}

/// <summary>
/// 协议来源：平台与类型
/// </summary>
public class Source
{
    /// <summary>
    /// Source has no JsonObject attribute, but its lowercase names already match the camelCase
    /// names the other types produce.
    /// </summary>
    public int platform { get; set; }

    public int type { get; set; }
}

/// <summary>
/// 播放方案里的一个出播任务
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class DesPlaySolution
{
    public int Id { get; set; }

    public string Name { get; set; }

    public int ZOrder { get; set; }

    public Layout Layout { get; set; }

    public string BackgroundColor { get; set; }
}

/// <summary>
/// 出播任务、出播时间段与播放单的关系（playSolutionRelation.json）
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class PlaySolutionRelation
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string PlaySolutionSource { get; set; }

    /// <summary>
    /// Relations is an array, so adding entries means building a new array.
    /// </summary>
    public Relation[] Relations { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Relation
{
    public int TaskId { get; set; }

    public string PlaySolutionSource { get; set; }

    public ConstraintsRelation[] ScheduleConstraints { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ConstraintsRelation
{
    public int ConstraintId { get; set; }

    public string ConstraintSource { get; set; }

    public List<PlaylistRelation> PlaylistRelations { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class PlaylistRelation
{
    public int PlaylistId { get; set; }

    public string PlaylistSource { get; set; }
}

/// <summary>
/// 出播时间段文件（schedule_constraint.json）
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ScheduleConstraints
{
    public int Id { get; set; }

    public string Name { get; set; }

    public List<Constraints> Constraints { get; set; }
}

/// <summary>
/// 一个出播时间段：起止时间（yyyy-MM-ddTHH:mm:ssZ+08:00）与播放日 cron
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Constraints
{
    public int Id { get; set; }

    public int Priority { get; set; }

    public string Name { get; set; }

    public string StartTime { get; set; }

    public string EndTime { get; set; }

    public List<string> Cron { get; set; }

    /// <summary>
    /// isAllDay and isNotForever keep their lowercase first letter, which camelCase leaves
    /// unchanged. Null is written as null, so an absent value differs from false.
    /// </summary>
    public bool? isAllDay { get; set; }

    /// <summary>
    /// 是否只在起止日期之间播放；否则只取每日时段
    /// </summary>
    public bool? isNotForever { get; set; }
}
