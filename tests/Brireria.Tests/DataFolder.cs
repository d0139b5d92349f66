using System.IO;
using Brireria.Base.DB.DAL.DapperData;
using Config;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Brireria.Tests;

/// <summary>
/// Tests that point BRIRERIA_DATA_DIR (or TZ) at something of their own share the process
/// environment, so they run in this one collection, apart from all others.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class DataFolderCollection
{
    public const string Name = "DataFolder";
}

/// <summary>
/// A temp data folder with the program's database created from the shipped schema.
/// </summary>
public sealed class TempDataFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brireria-" + Guid.NewGuid().ToString("N"));

    public TempDataFolder()
    {
        Environment.SetEnvironmentVariable(CommonFolderHelper.DataDirVariable, Path);
        SqliteDataBase.CreateSchema(CommonFolderHelper.DataBasePath);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(CommonFolderHelper.DataDirVariable, null);
        Directory.Delete(Path, true);
    }
}
