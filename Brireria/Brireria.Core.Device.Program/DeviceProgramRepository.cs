/*
 * Manages the programs on one device: listing, counting, deleting, reading the play state,
 * uploading publish files and publishing. Each call goes to one device API path, either through
 * the inherited Post, which answers through a callback, or through PostTask, which returns a task.
 * Publishing depends on order: each file listed in PublishProgramRequest must first be uploaded by
 * UploadFile, which sends it in 1 MB Base64 chunks.
 */
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using Brireria.Core.Device.Program.Model;

namespace Brireria.Core.Device.Program;

/// <summary>
/// 设备上的节目
/// </summary>
public interface IDeviceProgramRepository
{
    /// <summary>
    /// 节目列表，paramInfo 为分页、来源与排序参数
    /// </summary>
    void GetDeviceProgramList(Action<ResultData<DevicePlayListData>> onResult, Dictionary<string, string> paramInfo);

    void GetDeviceProgramCounts(Action<ResultData<ProgramCountInfo>> onResult, DeviceProgramCountRequest request);

    void Delete(SolutionListData solutionListData, Action<ResultData<object>> onResult);

    /// <summary>
    /// 删除所有节目文件，包含正在播放的
    /// </summary>
    void DeleteAllMedia(Action<ResultData<object>> onResult);

    /// <summary>
    /// 删除所有节目文件，不包含正在播放的
    /// </summary>
    void DeleteAllMediaNotContainPlay(Action<ResultData<object>> onResult);

    /// <summary>
    /// 当前播放的节目及播放状态
    /// </summary>
    Task<ResultData<ProgramInfo>> GetPlayState();

    /// <summary>
    /// 分段上传一个发布文件，每段送达后以该段字节数调用 onSent
    /// </summary>
    Task<ResultData<object>> UploadFile(FileInfo file, Action<long> onSent, CancellationToken cancellationToken);

    /// <summary>
    /// 发布节目（所列文件都已上传）
    /// </summary>
    Task<ResultData<object>> PublishProgram(PublishProgramRequest request);
}

public class DeviceProgramRepository : DeviceRepositoryBase, IDeviceProgramRepository
{
    public DeviceProgramRepository(DeviceModel deviceModel) : base(deviceModel)
    {
    }

    /// <summary>
    /// paramInfo travels separately from the body, which is null.
    /// </summary>
    public void GetDeviceProgramList(Action<ResultData<DevicePlayListData>> onResult, Dictionary<string, string> paramInfo)
        => Post("program/list/get", null, onResult, paramInfo);

    public void GetDeviceProgramCounts(Action<ResultData<ProgramCountInfo>> onResult, DeviceProgramCountRequest request)
        => Post("program/counts/get", request, onResult);

    public void Delete(SolutionListData solutionListData, Action<ResultData<object>> onResult) => Post("program/delete", solutionListData, onResult);

    public void DeleteAllMedia(Action<ResultData<object>> onResult) => Post("program/deleteall", null, onResult);

    public void DeleteAllMediaNotContainPlay(Action<ResultData<object>> onResult) => Post("program/deleteidle", null, onResult);

    public Task<ResultData<ProgramInfo>> GetPlayState() => PostTask<ProgramInfo>("program/playstate/get");

    /// <summary>
    /// 每段 1 MB
    /// </summary>
    private const int FileChunkSize = 1024 * 1024;

    public async Task<ResultData<object>> UploadFile(FileInfo file, Action<long> onSent, CancellationToken cancellationToken)
    {
        using var stream = System.IO.File.OpenRead(file.Path);
        var buffer = new byte[FileChunkSize];
        long offset = 0;
        ResultData<object> result;
        // The do-while always sends at least one chunk, so an empty file still posts one chunk
        // with empty Data and Offset 0.
        do
        {
            // With throwOnEndOfStream set to false, the buffer is filled completely except at the
            // end; a 2.5 MB file gives chunks of 1 MB, 1 MB and 0.5 MB.
            int read = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, cancellationToken).ConfigureAwait(false);
            // Size carries the full file length on every chunk, and Offset is where this chunk
            // starts.
            var chunk = new ProgramFileChunk { FileName = file.Name, Md5 = file.MD5, Size = stream.Length, Offset = offset, Data = Convert.ToBase64String(buffer, 0, read) };
            result = await PostTask<object>("program/file/upload", chunk).ConfigureAwait(false);
            // The first failing chunk ends the upload: onSent is not called for it, and no later
            // chunks are sent.
            if (!result.IsSuccess)
            {
                return result;
            }
            offset += read;
            // onSent receives this chunk's byte count, not the running total.
            onSent?.Invoke(read);
        }
        while (offset < stream.Length);
        return result;
    }

    public Task<ResultData<object>> PublishProgram(PublishProgramRequest request) => PostTask<object>("program/publish", request);
}
