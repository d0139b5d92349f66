/*
 * A plain field holder for one device search result, with lowercase public fields and no logic;
 * its ipBeans list reuses DeviceConnectInfo.
 */
using System.Collections.Generic;

namespace brireria.Core.Device.Model.Device
{
    public class SearchResultDeviceModel
    {
        public string productName;
        public string platform;
        public string sn;
        public int width;
        public int height;
        public string aliasName;
        public string key;
        public int ftpPort;
        public int tcpPort;
        public int syssetFtpPort;
        public int syssetTcpPort;
        public int modelId;
        public bool privacy;
        public int terminalEntrancePortHttps;
        public int terminalEntrancePortWebSocket;
        public int maxWidth;
        /// <summary>
        /// The field is named maxHeght as written; DeviceModel has MaxWidth but no height
        /// counterpart.
        /// </summary>
        public int maxHeght;
        public List<DeviceConnectInfo> ipBeans;
    }
}
