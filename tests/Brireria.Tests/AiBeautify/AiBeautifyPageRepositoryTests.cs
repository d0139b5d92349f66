/*
 * Checks two conditional updates of AiBeautifyPageRepository against a fresh SQLite database for
 * each test. Each test seeds rows under playlist "pl" with Put, calls one update, then asserts the
 * affected-row count it returns and the row read back with Get. The counts show which rows the
 * update's conditions let through.
 */
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;
using Xunit;

namespace Brireria.Tests.AiBeautify;

/// <summary>
/// AiBeautifyPageRepository's conditional updates on SQLite (temp-folder database).
/// </summary>
[Collection(DataFolderCollection.Name)]
public class AiBeautifyPageRepositoryTests : IDisposable
{
    /// <summary>
    /// Fields initialize in declaration order, so the data folder and schema exist before the
    /// repository is first used; xUnit builds a new instance, and so a new database, for every
    /// test.
    /// </summary>
    private readonly TempDataFolder _folder = new();
    private readonly AiBeautifyPageRepository _repo = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Reads the row back after the upsert, so callers hold what the repository stored rather than
    /// the object passed in.
    /// </summary>
    private AiBeautifyPageEntity Put(string page, BeautifyStatus status, string? taskId = null, AiNotifyState notify = AiNotifyState.None)
    {
        _repo.Upsert(new AiBeautifyPageEntity { PlayListUuid = "pl", PageUuid = page, BeautifyStatus = status, TaskId = taskId, AiNotifyState = notify });
        return _repo.Get("pl", page);
    }

    [Fact]
    public void RestoreCancelledToReady_OnlyForTheCancelledTaskOrANotYetAcceptedSubmit()
    {
        Put("running", BeautifyStatus.Running, "7");
        Put("submitting", BeautifyStatus.Submitting);
        Put("ready", BeautifyStatus.Ready, "5");

        // A task id other than the stored one ("8" against "7") updates nothing and leaves the row
        // Running.
        Assert.Equal(0, _repo.RestoreCancelledToReady("pl", "running", cloudTaskId: "8", restoreCanRevert: 1));
        Assert.Equal(BeautifyStatus.Running, _repo.Get("pl", "running").BeautifyStatus);
        Assert.Equal(1, _repo.RestoreCancelledToReady("pl", "running", cloudTaskId: "7", restoreCanRevert: 1));
        var restored = _repo.Get("pl", "running");
        Assert.Equal((BeautifyStatus.Ready, (string?)null, 1), (restored.BeautifyStatus, restored.TaskId, restored.CanRevertToOriginal));
        // A Submitting row has no task id yet, so a null cloudTaskId is enough to restore it.
        Assert.Equal(1, _repo.RestoreCancelledToReady("pl", "submitting", cloudTaskId: null, restoreCanRevert: 0));
        // A row that is already Ready is left alone even when the id matches, and it keeps its
        // task id.
        Assert.Equal(0, _repo.RestoreCancelledToReady("pl", "ready", cloudTaskId: "5", restoreCanRevert: 0));
        Assert.Equal("5", _repo.Get("pl", "ready").TaskId);
    }

    [Fact]
    public void MarkAiNotifyRead_FlipsOnlyUnreadFinishedRows_Once()
    {
        Put("done", BeautifyStatus.Ready, "1", AiNotifyState.WaitingReadAck);
        Put("failed", BeautifyStatus.Failed, "2", AiNotifyState.FailedWaitingReadAck);
        Put("running", BeautifyStatus.Running, "3");

        Assert.Equal(1, _repo.MarkAiNotifyRead("pl", "done"));
        // The row is now Read, so a second call finds nothing to flip and returns 0.
        Assert.Equal(0, _repo.MarkAiNotifyRead("pl", "done"));
        Assert.Equal(1, _repo.MarkAiNotifyRead("pl", "failed"));
        // A Running row has no pending acknowledgement, so it is skipped and stays None.
        Assert.Equal(0, _repo.MarkAiNotifyRead("pl", "running"));
        Assert.Equal(AiNotifyState.Read, _repo.Get("pl", "failed").AiNotifyState);
        Assert.Equal(AiNotifyState.None, _repo.Get("pl", "running").AiNotifyState);
    }
}
