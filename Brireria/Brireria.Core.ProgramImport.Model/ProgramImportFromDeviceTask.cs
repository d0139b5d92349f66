/*
 * Defines the status and failure codes that a device import stores on a playlist, and the task
 * object. That object pairs a device, the program's identifier on it and the local playlist to
 * fill. The manager sets Status and FailCode as the task runs and cancels through Cancellation.
 * Reset lets the same object run again.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;

namespace Brireria.Core.ProgramImport.Model;

/// <summary>
/// 从设备导入节目的任务状态，数值即 Playlist.ImportTaskStatus
/// </summary>
public enum ProgramImportFromDeviceTaskStatus
{
    WAIT = 0,
    RUNNING = 1,
    COMPLETE = 2,
    FAIL = 3,
}

/// <summary>
/// 导入失败原因码，数值即 Playlist.ImportTaskFailCode
/// </summary>
public enum ProgramImportFromDeviceFailCode
{
    None = 0,
    /// <summary>设备无应答</summary>
    DeviceUnreachable = 1,
    /// <summary>设备上没有该节目</summary>
    ProgramNotFound = 2,
    /// <summary>已取消</summary>
    Canceled = 3,
    /// <summary>保存节目失败</summary>
    SaveFailed = 4,
}

/// <summary>
/// 从设备导入一个节目：设备上的节目（按 identifier）写入本地节目 ProgramListData
/// </summary>
public class ProgramImportFromDeviceTask
{
    public ProgramImportFromDeviceTask(DeviceModel device, string deviceProgramId, PlayListData programListData)
    {
        Device = device;
        DeviceProgramId = deviceProgramId;
        ProgramListData = programListData;
    }

    /// <summary>
    /// Generated once per instance and used as the key for event handlers, so it stays the same
    /// across Reset.
    /// </summary>
    public string TaskId { get; } = Guid.NewGuid().ToString();

    public DeviceModel Device { get; }

    /// <summary>设备上节目的 identifier</summary>
    public string DeviceProgramId { get; }

    public PlayListData ProgramListData { get; }

    public ProgramImportFromDeviceTaskStatus Status { get; set; }

    /// <summary>
    /// Null while waiting, running or complete; on FAIL it holds the failure code's number.
    /// </summary>
    public int? FailCode { get; set; }

    internal CancellationTokenSource Cancellation { get; set; } = new CancellationTokenSource();

    /// <summary>
    /// 回到等待状态，以便重新导入
    /// </summary>
    public void Reset()
    {
        Status = ProgramImportFromDeviceTaskStatus.WAIT;
        FailCode = null;
        // A fresh source is needed because a cancelled one stays cancelled.
        Cancellation = new CancellationTokenSource();
    }
}
