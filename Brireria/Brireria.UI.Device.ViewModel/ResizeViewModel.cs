/*
 * Backs a dialog for changing a device's screen resolution. OnLoaded seeds width and height from
 * the device model, reads the persisted "do not remind" flag and starts an asynchronous readback.
 * When the device supports it, the readback supplies the real resolution and valid bounds;
 * otherwise, or on failure, the default bounds apply. Any change to width, height or a bound
 * re-runs UpdateValidationState, which keeps IsValid, IsConfirm and the range error text in step.
 * OnConfirm either writes the new resolution to the device or only updates the local model. In
 * both cases it publishes a resolution-changed message, invokes the close callback and records
 * tracking.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using brireria.Core.Device.Model.Device;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Helper;
using DeviceType = brireria.Core.Device.Model.Device.DeviceType;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Log;
using Brireria.Core.Device.Control.ScreenConfig.Model;
using Brireria.Bll.Device.Control;
using Config.Messages;
using Brireria.Base.Threading;
using Base.MessageCenter;

namespace Brireria.UI.Device.ViewModel
{
    /// <summary>
    /// 修改分辨率视图模型
    /// </summary>
    public class ResizeViewModel : ViewModelBase
    {
        /// <summary>
        /// Default bounds apply when no readback happens, when it fails, or when the device reports
        /// a bound that is zero or negative.
        /// </summary>
        private const int DefaultMinWidth = 16;
        private const int DefaultMaxWidth = 65535;
        private const int DefaultMinHeight = 16;
        private const int DefaultMaxHeight = 4096;

        /// <summary>
        /// May be null; most paths guard with ?., and OnLoaded then falls back to 1 x 1.
        /// </summary>
        private DeviceModel _deviceModel;

        /// <summary>
        /// The caller closes the dialog through this callback; the view model holds no window.
        /// </summary>
        private Action _onCloseAction;

        /// <summary>
        /// Baseline values used to tell whether the user changed the resolution. They are reset
        /// after a successful readback, so the device's own value does not count as an edit.
        /// </summary>
        private int _displayedWidth;
        private int _displayedHeight;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ResizeViewModel(DeviceModel deviceModel, Action onCloseAction)
        {
            _deviceModel = deviceModel;

            _onCloseAction = onCloseAction;
            ConfirmCmd =
            new DelegateCommand<object>(OnConfirm, arg => true);

            CancelCmd =
                new DelegateCommand<object>(OnCancel, arg => true);

            Loaded =
                new DelegateCommand<object>(OnLoaded, arg => true);

            NotRemindCmd =
                new DelegateCommand<object>(OnNotRemindCmd, arg => true);
        }

        private int _screenWidth;

        /// <summary>
        /// 屏宽
        /// </summary>
        public int ScreenWidth
        {
            get => _screenWidth;
            set
            {
                // Validation re-runs only when the value actually changes.
                if (SetProperty(ref _screenWidth, value))
                {
                    UpdateValidationState();
                }
            }
        }

        private int _screenHeight;

        /// <summary>
        /// 屏高
        /// </summary>
        public int ScreenHeight
        {
            get => _screenHeight;
            set
            {
                if (SetProperty(ref _screenHeight, value))
                {
                    UpdateValidationState();
                }
            }
        }

        private bool _isNotRemind;

        /// <summary>
        /// 是否不再提醒
        /// </summary>
        public bool IsNotRemind
        {
            get => _isNotRemind;
            set => SetProperty(ref _isNotRemind, value);
        }

        /// <summary>
        /// True while the readback is running; cleared on the UI dispatcher when the result
        /// arrives, whether it succeeded or not.
        /// </summary>
        private bool _isLoadingReadback;

        /// <summary>
        /// 用于红色提示下切换到绿色
        /// </summary>
        public bool IsLoadingReadback
        {
            get => _isLoadingReadback;
            set => SetProperty(ref _isLoadingReadback, value);
        }

        private bool _isValid = true;

        /// <summary>
        /// 当前分辨率是否位于有效区间内
        /// </summary>
        public bool IsValid
        {
            get => _isValid;
            private set => SetProperty(ref _isValid, value);
        }

        /// <summary>
        /// Mirrors IsValid and is set only in UpdateValidationState; OnConfirm checks it because
        /// ConfirmCmd can always execute.
        /// </summary>
        private bool _isConfirm = true;
        /// <summary>
        /// 点击确认按钮
        /// </summary>
        public bool IsConfirm
        {
            get { return _isConfirm; }
            private set { SetProperty(ref _isConfirm, value); }
        }

        private string _rangeErrorTip = string.Empty;

        /// <summary>
        /// 当前分辨率越界时的红色提示文案
        /// </summary>
        public string RangeErrorTip
        {
            get => _rangeErrorTip;
            private set => SetProperty(ref _rangeErrorTip, value);
        }

        private int _minWidth = DefaultMinWidth;

        /// <summary>
        /// 宽度有效区间下限
        /// </summary>
        public int MinWidth
        {
            get => _minWidth;
            private set
            {
                // Each bound change re-runs validation, so new bounds from a readback take effect
                // without any extra call.
                if (SetProperty(ref _minWidth, value))
                {
                    UpdateValidationState();
                }
            }
        }

        private int _maxWidth = DefaultMaxWidth;

        /// <summary>
        /// 宽度有效区间上限
        /// </summary>
        public int MaxWidth
        {
            get => _maxWidth;
            private set
            {
                if (SetProperty(ref _maxWidth, value))
                {
                    UpdateValidationState();
                }
            }
        }

        private int _minHeight = DefaultMinHeight;

        /// <summary>
        /// 高度有效区间下限
        /// </summary>
        public int MinHeight
        {
            get => _minHeight;
            private set
            {
                if (SetProperty(ref _minHeight, value))
                {
                    UpdateValidationState();
                }
            }
        }

        private int _maxHeight = DefaultMaxHeight;

        /// <summary>
        /// 高度有效区间上限
        /// </summary>
        public int MaxHeight
        {
            get => _maxHeight;
            private set
            {
                if (SetProperty(ref _maxHeight, value))
                {
                    UpdateValidationState();
                }
            }
        }

        /// <summary>
        /// 确定命令
        /// </summary>
        public ICommand ConfirmCmd { get; set; }

        /// <summary>
        /// 取消命令
        /// </summary>
        public ICommand CancelCmd { get; set; }

        /// <summary>
        /// 是否重不再提示
        /// </summary>
        public ICommand NotRemindCmd { get; set; }

        /// <summary>
        /// Loaded
        /// </summary>
        public ICommand Loaded { get; set; }

        private void OnLoaded(object obj)
        {
            // Setting these properties already validates against the current bounds, which are the
            // defaults before the readback finishes.
            ScreenWidth = _deviceModel?.Width ?? 1;
            ScreenHeight = _deviceModel?.Height ?? 1;
            _displayedWidth = ScreenWidth;
            _displayedHeight = ScreenHeight;
            IsNotRemind = GetIsNotRemind();
            // Called last, so the displayed baseline holds the model's size before any readback
            // value replaces it.
            StartReadback();
        }

        /// <summary>
        /// 判断当前分辨率相对弹窗显示值是否发生变化。
        /// </summary>
        public static bool HasResolutionChanged(int currentWidth, int currentHeight, int displayedWidth, int displayedHeight)
        {
            // For example, displayed 1920 x 1080 and current 1920 x 1200 give true; identical
            // values give false.
            return currentWidth != displayedWidth || currentHeight != displayedHeight;
        }

        /// <summary>
        /// 打开弹窗后触发异步回读。
        /// </summary>
        private void StartReadback()
        {
            // Devices of type SLedDecoder, devices without real-resolution support, and a null
            // model skip the readback and keep the default bounds.
            if (_deviceModel == null || _deviceModel.DeviceType == DeviceType.SLedDecoder || !_deviceModel.IsRealScreenResolutionSupport())
            {
                // 虚拟设备、软件终端不走回读流程，直接使用默认阈值。
                NLogHelper.LogDebug($"[ScreenResolution] {_deviceModel?.Sn ?? "null"} 不走回读（虚拟/不支持），使用默认阈值 W:{DefaultMinWidth}-{DefaultMaxWidth} H:{DefaultMinHeight}-{DefaultMaxHeight}");
                UpdateValidationState();
                return;
            }

            IsLoadingReadback = true;
            NLogHelper.LogDebug("[ScreenResolution] " + _deviceModel.Sn + " 开始回读真实分辨率");
            // The service is given the device before each request, both here and in OnConfirm.
            ScreenControlService.Instance.SetDeviceModel(_deviceModel);
            ScreenControlService.Instance.GetRealScreenResolution(result =>
            {
                // The callback is posted to the UI dispatcher at Background priority before any
                // bound property is touched.
                UiDispatcherProvider.Post(() =>
                {
                    IsLoadingReadback = false;
                    if (result != null && result.IsSuccess && result.Data != null)
                    {
                        NLogHelper.LogDebug($"[ScreenResolution] {_deviceModel.Sn} 回读成功 width:{result.Data.Width} height:{result.Data.Height} bounds:{(result.Data.Bounds == null ? "null" : $"{result.Data.Bounds.MinWidth}-{result.Data.Bounds.MaxWidth}/{result.Data.Bounds.MinHeight}-{result.Data.Bounds.MaxHeight}")}");
                        // Bounds are applied before the size, so the size setters validate against
                        // the device's own range.
                        ApplyBounds(result.Data.Bounds);
                        // A width or height of zero or less is ignored, and the value shown at
                        // load time stays.
                        if (result.Data.Width > 0)
                        {
                            ScreenWidth = result.Data.Width;
                            _displayedWidth = ScreenWidth;
                        }

                        if (result.Data.Height > 0)
                        {
                            ScreenHeight = result.Data.Height;
                            _displayedHeight = ScreenHeight;
                        }
                    }
                    else
                    {
                        NLogHelper.LogDebug($"[ScreenResolution] {_deviceModel?.Sn ?? "null"} 回读失败,code:{result?.Code},msg:{result?.OriginalMessage ?? "result=null"},使用默认阈值");
                        // On failure all four bounds return to the defaults, but the loaded width
                        // and height are kept.
                        ApplyBounds(null);
                    }

                    // Also covers the case where no property changed value, so no setter re-ran
                    // validation.
                    UpdateValidationState();
                }, UiDispatchPriority.Background);
            });
        }

        private void ApplyBounds(ScreenBounds bounds)
        {
            // Each bound falls back on its own: MinWidth 0 with MaxWidth 3840 gives the range 16
            // to 3840.
            MinWidth = bounds != null && bounds.MinWidth > 0 ? bounds.MinWidth : DefaultMinWidth;
            MaxWidth = bounds != null && bounds.MaxWidth > 0 ? bounds.MaxWidth : DefaultMaxWidth;
            MinHeight = bounds != null && bounds.MinHeight > 0 ? bounds.MinHeight : DefaultMinHeight;
            MaxHeight = bounds != null && bounds.MaxHeight > 0 ? bounds.MaxHeight : DefaultMaxHeight;
        }

        /// <summary>
        /// 越界红字、勾号置灰同步更新
        /// </summary>
        private void UpdateValidationState()
        {
            // Both limits are inclusive: width 65535 is valid and 65536 is not under the defaults.
            var isWidthValid = ScreenWidth >= MinWidth && ScreenWidth <= MaxWidth;
            var isHeightValid = ScreenHeight >= MinHeight && ScreenHeight <= MaxHeight;
            IsValid = isWidthValid && isHeightValid;
            IsConfirm = IsValid;

            if (!IsValid)
            {
                // The format arguments go in the order MinWidth, MaxWidth, MinHeight, MaxHeight,
                // and the resource text must use its placeholders to match.
                RangeErrorTip = string.Format(ResourceDictionaryManager.GetResource("Device_ResizeRangeError"), MinWidth, MaxWidth, MinHeight, MaxHeight);
                return;
            }

            RangeErrorTip = string.Empty;
        }

        /// <summary>
        /// 本地是否不在提醒
        /// </summary>
        private bool GetIsNotRemind()
        {
            // The stored value is a comma-separated list of serial numbers checked with a
            // substring test; a null model looks up the text "null".
            return SharePreference.GetInstance("EvtavoSharePreference.json").GetValue("IsNotRemindDeviceResize")
                .Contains(_deviceModel?.Sn ?? "null");
        }

        /// <summary>
        /// 本地是否不在提醒
        /// </summary>
        private void UpdateIsNotRemind(bool isNotRemind)
        {
            // Enabling for serial C3 turns "A1,B2," into "A1,B2,C3,"; disabling B2 removes "B2,"
            // and leaves "A1,C3,".
            var sns = SharePreference.GetInstance("EvtavoSharePreference.json").GetValue("IsNotRemindDeviceResize");
            if (isNotRemind)
            {
                sns = sns + _deviceModel?.Sn + ",";
            }
            else
            {
                sns = sns.Replace(_deviceModel?.Sn + ",", "");
            }

            SharePreference.GetInstance("EvtavoSharePreference.json").SetValue("IsNotRemindDeviceResize", sns);
        }

        private void OnNotRemindCmd(object obj)
        {
            // Persists the current checkbox value each time the command runs, so IsNotRemind must
            // already hold the new state.
            UpdateIsNotRemind(IsNotRemind);
        }

        private void OnConfirm(object obj)
        {
            if (!IsConfirm)
            {
                return;
            }
            // A null model also fails this check, since null is not Online.
            if (_deviceModel?.Status != DeviceStatus.Online)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_NotOnline"), ResultType.Error, 3);
                return;
            }
            // Confirming without any change behaves like cancel: the dialog closes and nothing is
            // sent.
            if (!HasResolutionChanged(ScreenWidth, ScreenHeight, _displayedWidth, _displayedHeight))
            {
                NLogHelper.LogDebug($"[ScreenResolution] {_deviceModel.Sn} 分辨率未修改({ScreenWidth}-{ScreenHeight})，按取消处理");
                OnCancel(obj);
                return;
            }

            // Only on this branch is the new size written to the device; DeviceType here is never
            // SLedDecoder, so the tracked terminal type is Cms.
            if (_deviceModel.DeviceType != DeviceType.SLedDecoder && _deviceModel.IsRealScreenResolutionSupport())
            {
                ScreenControlService.Instance.SetDeviceModel(_deviceModel);
                ScreenControlService.Instance.SetRealScreenResolution(ScreenWidth, ScreenHeight, result =>
                {
                    UiDispatcherProvider.Post(() =>
                    {
                        // A null result counts as failure, and its reason is tracked as an empty
                        // string.
                        var success = result != null && result.IsSuccess;
                        var reason = result?.OriginalMessage ?? string.Empty;
                        if (success)
                        {
                            NLogHelper.LogDebug(
                                $"[ScreenResolution] 设置{_deviceModel.Sn}成功,更新分辨率:{ScreenWidth}-{ScreenHeight}");
                            // On success the local model is updated, subscribers are notified and
                            // the dialog closes; on failure it stays open for another try.
                            DeviceListService.Instance.ResetScreenSize(_deviceModel, ScreenWidth, ScreenHeight);
                            PublishResolutionChangedMessage();
                            _onCloseAction?.Invoke();
                        }
                        else
                        {
                            NLogHelper.LogDebug("[ScreenResolution] 设置" + _deviceModel.Sn + "分辨率失败");
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"),
                                ResultType.Error, 3);
                        }
                        // Tracking runs after either outcome, with the success flag and the
                        // device's reason text.
                        TrackingPointManager.Instance.TryTrackTerminalControl(TerminalControlOperationType.ScreenResolution, () =>
                            TrackingPointBuilder.BuildScreenResolutionProperties(
                                ControlPageName.DeviceList,
                                _deviceModel.DeviceType == DeviceType.SLedDecoder ? OperationTypeConverter.ToTerminalTypeString(TerminalType.Mcu) : OperationTypeConverter.ToTerminalTypeString(TerminalType.Cms),
                                _deviceModel.Sn ?? string.Empty,
                                ScreenWidth,
                                ScreenHeight,
                                success,
                                reason,
                                _deviceModel.ModelId.ToString()));
                    }, UiDispatchPriority.Background);
                });
            }
            else
            {
                // Local-only path: the model is updated without talking to the device, and the
                // result is tracked as a success with no reason.
                NLogHelper.LogDebug($"[ScreenResolution] 设置{_deviceModel.Sn},更新分辨率old:{ScreenWidth}-{ScreenHeight}");
                DeviceListService.Instance.ResetScreenSize(_deviceModel, ScreenWidth, ScreenHeight);
                PublishResolutionChangedMessage();
                _onCloseAction?.Invoke();
                TrackingPointManager.Instance.TryTrackTerminalControl(TerminalControlOperationType.ScreenResolution, () =>
                    TrackingPointBuilder.BuildScreenResolutionProperties(
                        ControlPageName.DeviceList,
                        _deviceModel.DeviceType == DeviceType.SLedDecoder ? OperationTypeConverter.ToTerminalTypeString(TerminalType.Mcu) : OperationTypeConverter.ToTerminalTypeString(TerminalType.Cms),
                        _deviceModel.Sn ?? string.Empty,
                        ScreenWidth,
                        ScreenHeight,
                        true,
                        string.Empty,
                        _deviceModel.ModelId.ToString()));
            }
        }

        /// <summary>
        /// 分辨率变化后发布消息，通知订阅方刷新。
        /// </summary>
        private void PublishResolutionChangedMessage()
        {
            // No message is published without a non-blank serial number, since subscribers
            // identify the device by Sn.
            if (_deviceModel == null || string.IsNullOrWhiteSpace(_deviceModel.Sn))
            {
                return;
            }
            var msg = new DeviceResolutionChangedMessage
            {
                Sn = _deviceModel.Sn,
                Width = ScreenWidth,
                Height = ScreenHeight
            };
            // Published under the "DeviceScreenResolutionChanged" key with this view model as
            // sender, at DataBind dispatcher priority.
            global::Base.MessageCenter.MessageCenter.Instance.Publish((object)this, new MessageEventArgs("DeviceScreenResolutionChanged", msg), System.Windows.Threading.DispatcherPriority.DataBind);
        }

        private void OnCancel(object obj)
        {
            // Only invokes the callback; nothing about the resolution or the remind flag is
            // undone.
            _onCloseAction?.Invoke();
        }
    }
}
