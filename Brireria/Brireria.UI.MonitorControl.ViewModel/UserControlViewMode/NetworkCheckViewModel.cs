/*
 * Holds one probe target and its result. SetNetworkCheckInfo stores the type and address and
 * starts a check through NetWorkService; the callback sets IsReachable and clears IsChecking.
 * Connection-type values passed in through CurrentStatusAction only update Status.
 */
using System.Windows.Input;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Device;
using brireria.Core.Device.Control.NetWork;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// 检测一个网络检测地址：设备当前的联网方式（device_net 推送），以及设备能否连通该地址
    /// </summary>
    public class NetworkCheckViewModel : ViewModelBase
    {
        /// <summary>
        /// Unknown until the first value is passed in.
        /// </summary>
        private int _status = -1;
        private int _type;
        private string _address;
        private bool _isChecking;
        private bool? _isReachable;

        public NetworkCheckViewModel()
        {
            CurrentStatusAction = SetStatus;
            // The can-execute predicate is false while a check runs; SetNetworkCheckInfo starts a
            // check without consulting it.
            CheckCommand = new DelegateCommand<object>(_ => Check(), _ => !IsChecking);
        }

        /// <summary>
        /// 联网方式变化时由网络页调用
        /// </summary>
        public Action<int> CurrentStatusAction { get; }

        public ICommand CheckCommand { get; }

        /// <summary>
        /// 联网方式：0 有线无外网，1 有线，3 移动数据，-1 未知
        /// </summary>
        public int Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public int Type
        {
            get => _type;
            set => SetProperty(ref _type, value);
        }

        public string Address
        {
            get => _address;
            set => SetProperty(ref _address, value);
        }

        public bool IsChecking
        {
            get => _isChecking;
            set => SetProperty(ref _isChecking, value);
        }

        /// <summary>
        /// 检测结果；未检测或检测失败时为空
        /// </summary>
        public bool? IsReachable
        {
            get => _isReachable;
            set => SetProperty(ref _isReachable, value);
        }

        public void SetStatus(int status) => Status = status;

        /// <summary>
        /// 设定检测的地址并开始检测
        /// </summary>
        public void SetNetworkCheckInfo(int type, string address)
        {
            Type = type;
            Address = address;
            Check();
        }

        private void Check()
        {
            IsChecking = true;
            IsReachable = null;
            // Type 2 sends an empty address, so the stored Address is not used for that type.
            NetWorkService.Instance.CheckNetDetectionInfo(new NetworkCheckInfo { type = Type, address = Type == 2 ? string.Empty : Address }, result =>
            {
                NLogHelper.LogInfo($"网络检测 {Address}: {result?.Code}");
                // Failure or a null result gives null. Success with Reachable above 0 gives true;
                // success with 0 or no data gives false, because a null Reachable compared with 0
                // is false.
                IsReachable = result is { IsSuccess: true } ? result.Data?.Reachable > 0 : null;
                IsChecking = false;
            });
        }
    }
}
