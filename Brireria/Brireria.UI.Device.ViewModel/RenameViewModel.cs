/*
 * Backs a dialog for renaming a device. The alias starts from the device's current name; the
 * IDataErrorInfo indexer checks it against an allowed-character pattern once OnLoaded has run, and
 * sets IsConfirm as it does so. IsConfirm in turn drives whether ConfirmCmd can execute. OnConfirm
 * checks the device is online and that the name is not symbols only, then passes the trimmed name
 * to DeviceListService. The result comes back through OnEventOccure, which records tracking, shows
 * a result message and closes the captured window on success.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Common.View;
using ControlPageNameEnum = Brireria.Base.TrackingPoint.Models.Enums.ControlPageName;
using TerminalControlOperationTypeEnum = Brireria.Base.TrackingPoint.Models.Enums.TerminalControlOperationType;
using MonitorControlTrackingUtil = Brireria.UI.MonitorControl.Helper.MonitorControlTrackingUtil;
using brireria.Core.Device.Model.Protocol;
using System.Text.RegularExpressions;

namespace Brireria.UI.Device.ViewModel
{
    /// <summary>
    /// 重命名视图模型
    /// </summary>
    public class RenameViewModel : UiDeviceSelectedViewModel, System.ComponentModel.IDataErrorInfo
    {
        /// <summary>
        /// The device being renamed; the parameterless constructor leaves it null and creates no
        /// commands.
        /// </summary>
        private DeviceModel _deviceModel;

        /// <summary>
        /// Window captured from the confirm command's parameter, so that OnEventOccure can close it
        /// after a successful rename.
        /// </summary>
        private Window _window;
        /// <summary>
        /// 构造函数
        /// </summary>
        public RenameViewModel() : base(false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RenameViewModel"/> class.
        /// </summary>
        public RenameViewModel(DeviceModel deviceModel)
            : base(false)
        {
            _deviceModel = deviceModel;
            Alias = deviceModel.AliasName;

            // ConfirmCmd can execute only while IsConfirm is true, and the IDataErrorInfo indexer
            // keeps IsConfirm up to date.
            ConfirmCmd =
                new DelegateCommand<object>(OnConfirm, arg => IsConfirm);

            CancelCmd =
                new DelegateCommand<object>(OnCancel, arg => true);

            Loaded =
                new DelegateCommand<object>(OnLoaded, arg => true);
        }

        /// <summary>
        /// Re-reads the device name, then switches on validation; until isModified is set, the
        /// indexer accepts any alias.
        /// </summary>
        public void OnLoaded(object obj)
        {
            // 加载时立即检查当前设备名称
            Alias = _deviceModel.AliasName;
            isModified = true; // 触发IDataErrorInfo的检查
        }

        //IDataErrorInfo认证用到的两个属性
        bool isModified = false;

        /// <summary>
        /// 别名
        /// </summary>
        private string _alias;
        /// <summary>
        /// 别名
        /// </summary>
        public string Alias
        {
            get { return _alias; }
            set
            {
                // The limit is counted in UTF-8 bytes of the trimmed text, not in characters: ten
                // CJK characters at 3 bytes each give 30 and are accepted, eleven give 33 and are
                // silently ignored, so the previous alias stays.
                var len = System.Text.Encoding.UTF8.GetBytes(value.Trim()).Length;
                if (len > 32)
                {
                    return;
                }
                // The untrimmed value is stored; trimming happens only when the name is checked
                // and sent.
                SetProperty(ref _alias, value);
            }
        }

        private bool _isConfirm;
        /// <summary>
        /// 点击确认按钮
        /// </summary>
        public bool IsConfirm
        {
            get { return _isConfirm; }
            set
            {
                // After raising the change notices, RaiseCanExecuteChanged makes the bound confirm
                // button re-query CanExecute, which reads IsConfirm.
                SetProperty(ref _isConfirm, value);
                NotifyPropertyChanged("IsConfirm");
                NotifyPropertyChanged("ConfirmCmd");
                (ConfirmCmd as DelegateCommand<object>)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The validation message shown under the input box, built from two resource strings
        /// separated by a line break and an indent.
        /// </summary>
        private string _supportedSymbolsTip = string.Format("{0}\n    {1}", ResourceDictionaryManager.GetResource("Device_RenameTip4"), ResourceDictionaryManager.GetResource("Device_RenameTip3"));
        public string SupportedSymbolsTip
        {
            get { return _supportedSymbolsTip; }
            set { SetProperty(ref _supportedSymbolsTip, value); }
        }

        /// <summary>
        /// 确定命令
        /// </summary>
        public ICommand ConfirmCmd { get; set; }

        /// <summary>
        /// 取消命令
        /// </summary>
        public ICommand CancelCmd { get; set; }

        public DelegateCommand<object> CloseCommand { get; private set; }

        public ICommand Loaded { get; set; }

        /// <summary>
        /// 执行通知
        /// </summary>
        /// <param name="propertyName"></param>
        public void NotifyPropertyChanged(string propertyName)
        {
            RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// 确定
        /// </summary>
        /// <param name="obj"></param>
        public void OnConfirm(object obj)
        {
            // The command parameter is expected to be the dialog window; any other value keeps
            // whatever window was captured before.
            var window = obj as Window;
            if (window != null)
            {
                _window = window;
            }

            // Renaming is refused for devices that are not online; the dialog stays open.
            if (_deviceModel.Status != DeviceStatus.Online)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_NotOnline"), ResultType.Error, 3);
                return;
            }

            var target = Alias.Trim();
            // Rejects names made only of punctuation or symbol characters, such as "--" or "@#"; a
            // name like "a-b" passes this check.
            if (RegexHelper.IsTryMatch(target, @"^[\p{P}\p{S}]+$"))
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("PureSymbolsNotAllowed"), ResultType.Error, 3);
                return;
            }

            // Asynchronous rename; OnEventOccure receives the outcome.
            DeviceListService.Instance.Rename(_deviceModel, target, OnEventOccure);
        }

        /// <summary>
        /// Closes the window passed as the command parameter, if there is one.
        /// </summary>
        private void OnCancel(object obj)
        {
            var window = obj as Window;
            if (window != null)
            {
                window.Close();
            }
        }

        /// <summary>
        /// 根据操作结果弹出提示
        /// </summary>
        /// <param name="obj"></param>
        private void OnEventOccure(object obj)
        {
           // Any result that is not a ResultData<object> goes to the generic failure path at the
           // end.
           var response = obj as ResultData<object>;
           if (response != null)
           {
               // Tracking is recorded before any message is shown, for success and failure alike,
               // with the trimmed alias and the server message.
               MonitorControlTrackingUtil.TrackOperationResult(TerminalControlOperationTypeEnum.Rename, ControlPageNameEnum.DeviceList, _deviceModel, response.IsSuccess, Alias.Trim(), response.OriginalMessage??string.Empty);
               if (response.IsSuccess)
               {
                   _window?.Close();
                   ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"),
                       ResultType.Success, 3);
               }
               else if (response?.Code == 72)
               {
                   // Shown when the response Code equals 72; every other failure shows the generic
                   // rename-failed text.
                   ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("PureSymbolsNotAllowed"),
                       ResultType.Error, 3);
               }
               else
               {
                   ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"),
                       ResultType.Error, 3);
               }
               return;
           }
           
           // For a missing or unexpected result type, the outcome is tracked as a failure with an
           // empty name and an empty reason.
           MonitorControlTrackingUtil.TrackOperationResult(TerminalControlOperationTypeEnum.Rename, ControlPageNameEnum.DeviceList, _deviceModel, false, "", "");
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"),
                ResultType.Error, 3);
        }

        //输入框内输入文本改变执行
        public string this[string columnName]
        {
            // Each time WPF validates Alias, this getter also sets IsConfirm, so the confirm
            // button follows the latest validation.
            get
            {
                // 当用户修改时，自动开启验证
                if ((columnName == "Alias") && isModified && !System.Text.RegularExpressions.Regex.IsMatch(Alias.Trim(), @"^[\p{L}\p{N}\p{M} ~!@#\$^&\-_+=.]+$",
                          RegexOptions.None, TimeSpan.FromSeconds(3)))
                {
                    // For example, "a*b" fails because '*' is not in the allowed set of letters,
                    // digits, marks, space and ~!@#$^&-_+=. so the tip is returned as the error.
                    IsConfirm = false;
                    return SupportedSymbolsTip;
                }

                // Other columns, and Alias before OnLoaded, always count as valid.
                IsConfirm = true;
                return null;
            }
        }

        /// <summary>
        /// Left empty, so a tree selection change has no effect on this dialog.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {

        }

        /// <summary>
        /// Always null, so no object-level error is reported.
        /// </summary>
        public string Error => null;
    }
}
