/*
 * Exposes four device-state counters (all, online and logged, online and not logged, offline) as
 * bindable properties, each fed by its own message-center topic. The constructor subscribes one
 * handler per topic, each at DataBind dispatcher priority. Each handler copies the message payload
 * into its property only when the payload is an int. The finalizer removes the same four
 * subscriptions by topic and handler pair. Tree selection changes are deliberately ignored.
 */
using Base.MessageCenter;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.ViewModel;
using System.Windows.Threading;
using MessageService = Base.MessageCenter.MessageCenter;

namespace Brireria.UI.Device.ViewModel
{
    /// <summary>
    /// Only displays counts pushed to it; it never queries devices itself, so the values stay zero
    /// until the first message on each topic arrives.
    /// </summary>
    public class ScreenSelectedEmptyViewModel : UiDeviceSelectedViewModel
    {
        private int _allCount;
        public int AllCount
        {
            get
            {
                return this._allCount;
            }
            set
            {
                this.SetProperty(ref this._allCount, value);
            }
        }

        private int _onlineLoggedCount;
        public int OnlineLoggedCount
        {
            get
            {
                return this._onlineLoggedCount;
            }
            set
            {
                this.SetProperty(ref this._onlineLoggedCount, value);
            }
        }

        private int _onlineNotLoggedCount;
        public int OnlineNotLoggedCount
        {
            get
            {
                return this._onlineNotLoggedCount;
            }
            set
            {
                this.SetProperty(ref this._onlineNotLoggedCount, value);
            }
        }

        private int _offlineCount;
        public int OfflineCount
        {
            get
            {
                return this._offlineCount;
            }
            set
            {
                this.SetProperty(ref this._offlineCount, value);
            }
        }

        /// <summary>
        /// The topic strings here must match those in the finalizer exactly, or a handler would
        /// stay subscribed.
        /// </summary>
        public ScreenSelectedEmptyViewModel() : base(false)
        {
            MessageService.Instance.Subscribe("DeviceStateChanged_AllCount", OnAllCountAction, dispatcherPriority: DispatcherPriority.DataBind);
            MessageService.Instance.Subscribe("DeviceStateChanged_OnlineLoggedCount", OnOnlineLoggedCountAction, dispatcherPriority: DispatcherPriority.DataBind);
            MessageService.Instance.Subscribe("DeviceStateChanged_OnlineNotLoggedCount", OnOnlineNotLoggedCountAction, dispatcherPriority: DispatcherPriority.DataBind);
            MessageService.Instance.Subscribe("DeviceStateChanged_OfflineCount", OnOfflineAction, dispatcherPriority: DispatcherPriority.DataBind);
        }

        /// <summary>
        /// Each Unsubscribe call names the same handler that was subscribed, so the pairing
        /// identifies which subscription to drop.
        /// </summary>
        ~ScreenSelectedEmptyViewModel()
        {
            MessageService.Instance.Unsubscribe("DeviceStateChanged_AllCount", OnAllCountAction);
            MessageService.Instance.Unsubscribe("DeviceStateChanged_OnlineLoggedCount", OnOnlineLoggedCountAction);
            MessageService.Instance.Unsubscribe("DeviceStateChanged_OnlineNotLoggedCount", OnOnlineNotLoggedCountAction);
            MessageService.Instance.Unsubscribe("DeviceStateChanged_OfflineCount", OnOfflineAction);
        }

        private void OnAllCountAction(object sender, MessageEventArgs message)
        {
            var data = message.Data;
            // A payload that is null or not an int is silently ignored, leaving the previous count
            // in place; the other three handlers follow the same rule.
            if (data is int allCount)
            {
                AllCount = allCount;
            }
        }

        private void OnOnlineLoggedCountAction(object sender, MessageEventArgs message)
        {
            var data = message.Data;
            if (data is int onlineLoggedCount)
            {
                OnlineLoggedCount = onlineLoggedCount;
            }
        }

        private void OnOnlineNotLoggedCountAction(object sender, MessageEventArgs message)
        {
            var data = message.Data;
            if (data is int onlineNotLoggedCount)
            {
                OnlineNotLoggedCount = onlineNotLoggedCount;
            }
        }

        private void OnOfflineAction(object sender, MessageEventArgs message)
        {
            var data = message.Data;
            if (data is int offlineCount)
            {
                OfflineCount = offlineCount;
            }
        }

        /// <summary>
        /// Left empty on purpose: the counters do not depend on which tree item is selected.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {

        }
    }
}
