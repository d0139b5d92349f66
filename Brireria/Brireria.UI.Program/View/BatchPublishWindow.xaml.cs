/*
 * Batch publish dialog. The constructor lists the online devices from the device tree and
 * pre-checks the one whose serial number matches the given device. Publish starts one publish per
 * checked device, each with its own new GUID, then closes the dialog with a true result.
 */
using System.Windows;
using Brireria.Bll.Device;
using Brireria.Core.Program.Model.Data;
using brireria.Core.Device.Model.Device;

namespace Brireria.UI.Program.View
{
    /// <summary>
    /// 批量发布：勾选已登录的设备，把节目发布到每一台（当前设备默认勾选）
    /// </summary>
    public partial class BatchPublishWindow : Window
    {
        private readonly PlayListData _playList;
        private readonly List<BatchPublishDevice> _devices;

        public BatchPublishWindow(DeviceModel deviceModel, PlayListData playList)
        {
            InitializeComponent();
            _playList = playList;
            ProgramText.Text = playList?.Name;
            // A tree entry without a DeviceModel fails the online check and is left out.
            _devices = DeviceListService.Instance.QueryTreeDevice(d => d.DeviceModel?.Status == DeviceStatus.Online)
                .Select(d => new BatchPublishDevice { Device = d.DeviceModel, Name = d.Name, IsChecked = d.DeviceModel?.Sn == deviceModel?.Sn })
                .ToList();
            DeviceList.ItemsSource = _devices;
        }

        private void Publish_Click(object sender, RoutedEventArgs e)
        {
            var selected = _devices.Where(d => d.IsChecked).ToList();
            // With nothing checked or no program, the window stays open and nothing is published.
            if (selected.Count == 0 || _playList == null)
            {
                return;
            }
            foreach (var item in selected)
            {
                Brireria.Core.Program.Publish.Publish.StartPublish(item.Device, _playList, Guid.NewGuid().ToString());
            }
            DialogResult = true;
        }

        private sealed class BatchPublishDevice
        {
            public DeviceModel Device { get; set; }

            public string Name { get; set; }

            public bool IsChecked { get; set; }
        }
    }
}
