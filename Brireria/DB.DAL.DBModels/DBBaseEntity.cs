namespace DB.DAL.DBModels;

/// <summary>
/// 数据库表的公共列
/// </summary>
public class DBBaseEntity
{
    /// <summary>
    /// 行状态
    /// </summary>
    public int State { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedTime { get; set; } = DateTime.Now;

    /// <summary>
    /// 更新时间，DataAccessBase.Update 时刷新
    /// </summary>
    public DateTime UpdateTime { get; set; } = DateTime.Now;
}
