using Config;
using Xunit;

namespace Brireria.Tests;

/// <summary>
/// Tests that read or write the data folder. BRIRERIA_DATA_DIR is process-wide, so they share one
/// temp folder and don't run in parallel with each other.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DataDirCollection : ICollectionFixture<DataDirFixture>
{
    public const string Name = "DataDir";
}

public sealed class DataDirFixture : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("brireria-tests-").FullName;

    public DataDirFixture() => Environment.SetEnvironmentVariable(CommonFolderHelper.DataDirVariable, Folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(CommonFolderHelper.DataDirVariable, null);
        Directory.Delete(Folder, true);
    }
}
