/*
 * One editable row of the network-probe list, with change-notifying address, enable and edit flags
 * alongside plain index, id, type and state properties. IsValidURL checks an address, DeepClone
 * makes an independent copy, and EqualsByAddressAndEnable compares only those two values.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// 网络检测列表中的一项。Type：0 自定义地址，1 设备默认，2 云平台
    /// </summary>
    public class NetworkDetectInfo : ViewModelBase
    {
        private string _address;
        private bool _enable;
        private bool _isURLEdit;
        private bool _validError;

        public int Index { get; set; }

        public Guid UUID { get; set; }

        public int Type { get; set; }

        public bool IsDelete { get; set; }

        public bool IsEdit { get; set; }

        public string Address
        {
            get => _address;
            set => SetProperty(ref _address, value);
        }

        public bool Enable
        {
            get => _enable;
            set => SetProperty(ref _enable, value);
        }

        /// <summary>
        /// 地址正在编辑
        /// </summary>
        public bool IsURLEdit
        {
            get => _isURLEdit;
            set => SetProperty(ref _isURLEdit, value);
        }

        /// <summary>
        /// 地址不合法
        /// </summary>
        public bool ValidError
        {
            get => _validError;
            set => SetProperty(ref _validError, value);
        }

        /// <summary>
        /// 地址为 IP、域名或 http(s) 网址
        /// </summary>
        public bool IsValidURL(string address)
        {
            // Null, empty or whitespace-only input is invalid.
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }

            // Only an absolute http or https address is reduced to its host, so one with a path
            // and port is judged by its host alone. Anything else, an ftp address included, is
            // tested whole as a host name and fails.
            string host = Uri.TryCreate(address, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri.Host : address;
            // Any host-name kind other than Unknown passes.
            return Uri.CheckHostName(host) != UriHostNameType.Unknown;
        }

        /// <summary>
        /// Index, UUID, type and edit state are ignored; a null other gives false.
        /// </summary>
        public bool EqualsByAddressAndEnable(NetworkDetectInfo other) => other != null && Address == other.Address && Enable == other.Enable;

        /// <summary>
        /// Builds a new instance with every property copied. All of them are strings, numbers,
        /// bools or a Guid, so editing the clone leaves this row unchanged.
        /// </summary>
        public NetworkDetectInfo DeepClone() => new NetworkDetectInfo
        {
            Index = Index, UUID = UUID, Type = Type, IsDelete = IsDelete, IsEdit = IsEdit,
            Address = Address, Enable = Enable, IsURLEdit = IsURLEdit, ValidError = ValidError,
        };
    }
}
