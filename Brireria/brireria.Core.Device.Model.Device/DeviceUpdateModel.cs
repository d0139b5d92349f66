/*
 * Carries an optional set of device changes: status, token, user, password, auto-login flag,
 * capability set and firmware info, plus a required current status. Each constructor argument
 * defaults to null and is exposed only through a read-only getter. The nullable types let a
 * consumer tell a value that was not supplied from false or a real status.
 */
using brireria.Core.Device.Model.Auth;

namespace brireria.Core.Device.Model.Device
{
    public class DeviceUpdateModel
    {
        private DeviceStatus? deviceStatus;
        private string token;
        private string user;
        private string password;
        private bool? autologin;
        private SupportedFunctionConfig sfConfigInfo;
        private FirmwareVersionInfo firmwareVersionInfo;
        private DeviceStatus? _requiredCurrentStatus;

        public DeviceUpdateModel(DeviceStatus? deviceStatus = null,
                             string token = null,
                             string user = null,
                             string password = null,
                             bool? autologin = null,
                             SupportedFunctionConfig sfConfigInfo = null,
                             FirmwareVersionInfo firmwareVersionInfo = null,
                             DeviceStatus? requiredCurrentStatus = null)
        {
            this.deviceStatus = deviceStatus;
            this.token = token;
            this.user = user;
            this.password = password;
            this.autologin = autologin;
            this.sfConfigInfo = sfConfigInfo;
            this.firmwareVersionInfo = firmwareVersionInfo;
            this._requiredCurrentStatus = requiredCurrentStatus;
        }

        public DeviceStatus? DeviceStatus => deviceStatus;

        public string Token => token;

        public string User => user;

        public string Password => password;

        public bool? AutoLogin => autologin;

        public SupportedFunctionConfig SfConfigInfo => sfConfigInfo;

        public FirmwareVersionInfo FirmwareVersionInfo => firmwareVersionInfo;

        public DeviceStatus? RequiredCurrentStatus => _requiredCurrentStatus;

        /// <summary>
        /// Unlike the constructor-set values, these two flags can be assigned after construction
        /// and stay null until they are.
        /// </summary>
        public bool? IsBizLogicConnected { get; set; }

        public bool? IsSyssetConnected { get; set; }
    };
}
