using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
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
}

public class DeviceProgramRepository : DeviceRepositoryBase, IDeviceProgramRepository
{
    public DeviceProgramRepository(DeviceModel deviceModel) : base(deviceModel)
    {
    }

    public void GetDeviceProgramList(Action<ResultData<DevicePlayListData>> onResult, Dictionary<string, string> paramInfo)
        => Post("program/list/get", null, onResult, paramInfo);

    public void GetDeviceProgramCounts(Action<ResultData<ProgramCountInfo>> onResult, DeviceProgramCountRequest request)
        => Post("program/counts/get", request, onResult);

    public void Delete(SolutionListData solutionListData, Action<ResultData<object>> onResult) => Post("program/delete", solutionListData, onResult);

    public void DeleteAllMedia(Action<ResultData<object>> onResult) => Post("program/deleteall", null, onResult);

    public void DeleteAllMediaNotContainPlay(Action<ResultData<object>> onResult) => Post("program/deleteidle", null, onResult);

    public Task<ResultData<ProgramInfo>> GetPlayState() => PostTask<ProgramInfo>("program/playstate/get");
}
