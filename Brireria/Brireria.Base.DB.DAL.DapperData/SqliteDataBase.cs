/*
 * Opens SQLite connections from a file path and runs the embedded schema script at startup.
 */
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Brireria.Base.DB.DAL.DapperData;

/// <summary>
/// 程序的 SQLite 数据库：打开连接，按程序自带的建表脚本（Database/Schema.sql）建表
/// </summary>
public static class SqliteDataBase
{
    public static SqliteConnection Open(string dbPath)
    {
        // The connection comes back already open; the caller owns and disposes it.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// 执行建表脚本；新库建出所有表，已有的表不变
    /// </summary>
    public static void CreateSchema(string dbPath)
    {
        using var stream = typeof(SqliteDataBase).Assembly.GetManifestResourceStream("Brireria.Database.Schema.sql");
        using var reader = new StreamReader(stream);
        using var connection = Open(dbPath);
        // The whole embedded script is read into memory and sent in one Execute call on a fresh
        // connection.
        connection.Execute(reader.ReadToEnd());
    }
}
