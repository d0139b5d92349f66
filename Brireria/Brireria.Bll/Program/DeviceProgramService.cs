/*
 * Wraps a per-device program repository behind a shared singleton. One of the SetDeviceModel
 * overloads must run first. It stores the device and builds a DeviceControlRepositories from it to
 * get the repository that every later call goes through. List, count, delete and play-state
 * requests are forwarded to that repository, and the list call also rewrites each returned
 * thumbnail address through the stored device. Because the instance is shared, a later
 * SetDeviceModel replaces the device for all callers. Until a device is set, the methods report an
 * error, return nothing, or skip the call.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using Brireria.Core.Device.Program;
using Brireria.Core.Device.Program.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brireria.Bll.Program
{
    /// <summary>
    /// 设备节目列表相关方法
    /// </summary>
    public class DeviceProgramService : NormalSingleton<DeviceProgramService>
    {
        /// <summary>
        /// Repository for the current device. It is null until a SetDeviceModel call assigns it,
        /// and each public method checks it before forwarding.
        /// </summary>
        private IDeviceProgramRepository _deviceProgram;
        /// <summary>
        /// Last device set. It is used to resolve relative thumbnail addresses and appears in log
        /// output.
        /// </summary>
        private DeviceModel _deviceModel;

        public void SetDeviceModel(TreeItemModel treeItemModel)
        {
            // Only device nodes are accepted. Any other tree item leaves the current device and
            // repository unchanged.
            if(treeItemModel is TreeDeviceItemModel device)
            {
                NLogHelper.LogInfo($"ProgramDownloadService 设置设备："+device.Name);
                _deviceModel = device.DeviceModel;
                DeviceControlRepositories deviceControlRepositories = new DeviceControlRepositories(_deviceModel);
                _deviceProgram = deviceControlRepositories.DeviceProgramRepository;
            }
        }
        //设置设备
        public void SetDeviceModel(DeviceModel deviceModel)
        {
            NLogHelper.LogInfo("ProgramDownloadService 设置设备："+deviceModel?.Sn);
            // Unlike the tree overload, this one does not filter out a null device: it is logged
            // with an empty SN and still passed to DeviceControlRepositories.
            _deviceModel = deviceModel;
            DeviceControlRepositories deviceControlRepositories = new DeviceControlRepositories(_deviceModel);
            _deviceProgram = deviceControlRepositories.DeviceProgramRepository;
        }

        /// <summary>
        /// 获取插播列表 需要带  "sourcelist":"0,4",  0 是现场和转播
        /// </summary>
        /// <param name="onResult"></param>
        /// <param name="paramInfo"></param>
        public void GetDeviceProgramList(Action<ResultData<DevicePlayListData>> onResult, Dictionary<string, string> paramInfo)
        {
            if (_deviceProgram == null)
            {
                NLogHelper.LogInfo("ProgramDownloadService 获取设备节目列表信息");
                // The callback is still invoked, with code -1, so a caller waiting on it gets an
                // answer.
                onResult.Invoke(ResultData<DevicePlayListData>.Error( -1 , "deviceProgram is null"));
                return;
            }
            _deviceProgram.GetDeviceProgramList((result =>
            {
                // Thumbnails are rewritten only when the code is 0; failed results pass through
                // untouched. A null Data or null programInfos gives an empty loop instead of an
                // exception.
                if(result.Code ==0)
                {
                    var programList = result.Data?.programInfos ?? new List<ProgramInfo>();
                    foreach (var program in programList)
                    {
                        CheckThumbnailUrl(program);
                    }
                }
                onResult.Invoke(result);
            }),paramInfo);
        }

        private void CheckThumbnailUrl(ProgramInfo program)
        {
            // A null thumbnail is treated as empty and left as it was.
            string thumbnailUrl = program.thumbnailUrl ?? "";
            if(!string.IsNullOrEmpty(thumbnailUrl) && !thumbnailUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                program.thumbnailUrl = _deviceModel?.GetImageUrl(thumbnailUrl) ?? thumbnailUrl;
            }
        }

        /// <summary>
        /// 获取节目统计数据
        /// </summary>
        /// <param name="onResult"></param>
        public void GetDeviceProgramCounts(Action<ResultData<ProgramCountInfo>> onResult, DeviceProgramCountRequest request)
        {
            if (_deviceProgram == null)
            {
                // With no repository, onResult is never invoked in this case.
                return;
            }
            _deviceProgram.GetDeviceProgramCounts(onResult.Invoke, request);
        }

        //删除播单
        public void Delete(SolutionListData solutionListData, Action<ResultData<object>> onSuccess)
        {
            // The null-conditional call makes this and the two delete methods below do nothing,
            // with no callback, when no device has been set.
            _deviceProgram?.Delete(solutionListData, onSuccess);
        }
        
        
        //删除所有的播单文件 包含正在播放的
        public void DeleteAllMedia(Action<ResultData<object>> onSuccess)
        {
            _deviceProgram?.DeleteAllMedia(onSuccess);
        }
        
        //删除所有文件但是不包含正在播放的
        public void DeleteDeviceAllMediaNotContainPlay(Action<ResultData<object>> onSuccess)
        {
            _deviceProgram?.DeleteAllMediaNotContainPlay(onSuccess);
        }
        /// <summary>
        /// 获取设备当前播放状态
        /// 用于判断设备是否可以同步节目
        /// </summary>
        public Task<ResultData<ProgramInfo>> GetPlayState()
        {
            if (_deviceProgram != null)
            {
                NLogHelper.LogDebug($"节目协议：调用GetPlayState获取播放状态，设备SN: {_deviceModel?.Sn}");
                var playStateTask = _deviceProgram.GetPlayState(); // 使用异步方法，不阻塞UI
                return playStateTask;
            }
            else
            {
                NLogHelper.LogWarn($"节目协议：GetPlayState失败，deviceProgram为null，设备SN: {_deviceModel?.Sn}");
                // Returns an already completed task with code -1 instead of throwing, so awaiting
                // callers read it as a failed query.
                return Task.FromResult(ResultData<ProgramInfo>.Error(-1, "deviceProgram is null"));
            }
        }

        private Dictionary<string, string> _deviceProgramListParamInfo = new()
        {
            {"page", "1"},
            {"pageSize", "30"},
            {"sourceList", "0,1,3,4,5,6,7"},
            {"sortType", "0"},
            {"sortOrder", "DESC"}
        };
    }
}
