/*
 * Generic single-table access over SQLite using Dapper. Reflection works out the column list, key
 * column and table name once per entity type, and these are reused to build INSERT, UPDATE and key
 * lookups. Filter methods turn a lambda into a parameterised WHERE through SqlWhere. Each call
 * opens its own connection on the configured file and disposes it before returning; the
 * transactional QueryBySql is the exception and uses the transaction's connection. Insert, Update
 * and Delete log errors and report failure through their return value, while the select and raw
 * SQL methods let exceptions reach the caller.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using Brireria.Base.Log;
using Config;
using Dapper;
using DB.DAL.DBModels;
using Microsoft.Data.Sqlite;

namespace Brireria.Base.DB.DAL.DapperData;

/// <summary>
/// 单表数据访问（Dapper + SQLite）。表名为实体类名去掉 Entity，主键为标了 [Key] 的属性，
/// 列为实体可读写的公共属性。
/// </summary>
public class DataAccessBase<T> where T : class
{
    /// <summary>
    /// Static fields of a generic class exist once per T, so each entity type gets its own cached
    /// metadata. Only properties with both a getter and a setter count, and their names are used
    /// directly as column names.
    /// </summary>
    private static readonly PropertyInfo[] Columns = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite).ToArray();

    /// <summary>
    /// Key lookups and Update's WHERE both use this property's name. Inherited [Key] attributes are
    /// included.
    /// </summary>
    private static readonly PropertyInfo KeyColumn = Columns.FirstOrDefault(p => p.IsDefined(typeof(KeyAttribute), true));

    /// <summary>
    /// Example: MediaStoreEntity maps to table MediaStore; a type whose name does not end in Entity
    /// keeps its full name.
    /// </summary>
    private static readonly string TableName = typeof(T).Name.EndsWith("Entity") ? typeof(T).Name[..^"Entity".Length] : typeof(T).Name;

    private readonly string _dbPath;

    /// <summary>
    /// 程序的数据库（CommonFolderHelper.DataBasePath）
    /// </summary>
    public DataAccessBase() : this(CommonFolderHelper.DataBasePath)
    {
    }

    public DataAccessBase(string dbPath)
    {
        _dbPath = dbPath;
    }

    protected SqliteConnection OpenConnection() => SqliteDataBase.Open(_dbPath);

    public T SelectByPrimaryKey(object key)
    {
        using var connection = OpenConnection();
        // The column name is quoted as an identifier, and the key value goes in as a parameter.
        return connection.QueryFirstOrDefault<T>($"SELECT * FROM {TableName} WHERE \"{KeyColumn.Name}\" = @Key", new { Key = key });
    }

    public IEnumerable<T> Select(Expression<Func<T, bool>> where)
    {
        var parameters = new DynamicParameters();
        string sql = $"SELECT * FROM {TableName} WHERE {SqlWhere.Translate(where, parameters)}";
        using var connection = OpenConnection();
        // ToList loads every row before the using statement disposes the connection.
        return connection.Query<T>(sql, parameters).ToList();
    }

    /// <summary>
    /// 插入一行，成功返回该实体，失败返回 null
    /// </summary>
    public T Insert(T entity)
    {
        // Every column, including the key, is inserted from the entity property of the same name,
        // so the caller must set the key value.
        string names = string.Join(", ", Columns.Select(p => $"\"{p.Name}\""));
        string values = string.Join(", ", Columns.Select(p => "@" + p.Name));
        try
        {
            using var connection = OpenConnection();
            connection.Execute($"INSERT INTO {TableName} ({names}) VALUES ({values})", entity);
            return entity;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Database, $"Insert {TableName} failed", ex);
            return null;
        }
    }

    /// <summary>
    /// 按主键更新整行并刷新 UpdateTime，没有这一行或失败时返回 false
    /// </summary>
    public bool Update(T entity)
    {
        if (entity is DBBaseEntity baseEntity)
        {
            // The new UpdateTime is written to the caller's entity before the SQL runs, so it
            // stays changed even if the update fails.
            baseEntity.UpdateTime = DateTime.Now;
        }
        // Every non-key column is overwritten, so properties left at their defaults write those
        // defaults into the row.
        string sets = string.Join(", ", Columns.Where(p => p != KeyColumn).Select(p => $"\"{p.Name}\" = @{p.Name}"));
        try
        {
            using var connection = OpenConnection();
            // False covers both the case where no row has the key and the case where an error is
            // logged.
            return connection.Execute($"UPDATE {TableName} SET {sets} WHERE \"{KeyColumn.Name}\" = @{KeyColumn.Name}", entity) > 0;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Database, $"Update {TableName} failed", ex);
            return false;
        }
    }

    /// <summary>
    /// 删除满足条件的行，删了至少一行时返回 true
    /// </summary>
    public bool Delete(Expression<Func<T, bool>> where)
    {
        var parameters = new DynamicParameters();
        string sql = $"DELETE FROM {TableName} WHERE {SqlWhere.Translate(where, parameters)}";
        try
        {
            using var connection = OpenConnection();
            return connection.Execute(sql, parameters) > 0;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Database, $"Delete {TableName} failed", ex);
            return false;
        }
    }

    /// <summary>
    /// 执行写语句，返回受影响行数
    /// </summary>
    public int ExecuteWriteSql(string sql, object param = null)
    {
        using var connection = OpenConnection();
        return connection.Execute(sql, param);
    }

    public IEnumerable<TResult> QueryBySql<TResult>(string sql, object param = null)
    {
        using var connection = OpenConnection();
        return connection.Query<TResult>(sql, param).ToList();
    }

    /// <summary>
    /// 在调用方的事务里查询；事务为 null 时自开连接
    /// </summary>
    public IEnumerable<TResult> QueryBySql<TResult>(string sql, object param, IDbTransaction transaction)
    {
        // With a transaction, the caller owns its connection, which stays open. Without one, this
        // falls back to a fresh connection outside any transaction.
        return transaction == null ? QueryBySql<TResult>(sql, param) : transaction.Connection.Query<TResult>(sql, param, transaction);
    }
}
