/*
 * Database table metadata reuses the TableContent model, created on construction so Content is
 * non-null by default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Core.Program.Models.JsonModel.Table;

namespace Brireria.Core.Program.Models.JsonModel.DataBase;

/// <summary>
/// 数据库表格的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class DataBaseInfos
{
    public TableContent Content { get; set; } = new TableContent();
}
