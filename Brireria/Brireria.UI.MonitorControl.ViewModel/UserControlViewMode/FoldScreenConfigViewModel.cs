/*
 * Edits a device's fold-screen setting, which is a fold way (close, two-fold or three-fold) plus
 * an i/o monitoring flag. LoadAsync reads the config through PlayControlService, keeps it as a
 * baseline and maps it into the fold way and flag. ApplyAsync builds a set request from the
 * current UI state and that baseline, and on success the returned config becomes the new baseline.
 * Every result is handled on the UI dispatcher and dropped if the device SN changed while the call
 * ran. SetCapabilities and the fold-way setter keep the flag consistent with what the device
 * allows, and apply is enabled only when the UI state differs from the baseline.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Control;
using brireria.Core.Device.Control.PlayControl.Model;
using brireria.Core.Device.Model.Protocol;
using Brireria.UI.Common.Component.Controls;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using AppResource = Brireria.Base.Utils.Helper.ResourceDictionaryManager;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    public class FoldScreenConfigViewModel : Brireria.Base.Uitls.Models.ViewModelBase
    {
        private FoldWay _selectedFoldWay;
        private bool _monitorIo;
        private bool _isLoading;
        private bool _isError;
        private bool _isApplyEnabled;
        private bool _isApplyRotating;
        /// <summary>
        /// While true, the SelectedFoldWayItem getter returns null instead of the matching item.
        /// </summary>
        private bool _suppressSelectedFoldWayItem;
        private string _errorMessage = string.Empty;
        private bool _isIoConfigSupported = true;
        private bool _isManualConfigSupported = true;
        /// <summary>
        /// Last config read or successfully applied; null until a load succeeds, and passed to both
        /// the request builder and the dirty check.
        /// </summary>
        private FoldScreenConfig _baseline;

        public FoldScreenConfigViewModel()
        {
            // Each item's Data holds its FoldWay value, which SelectedFoldWayItem uses to match
            // the selection.
            FoldWayList = new ObservableCollection<ComboBoxMenuItem>
            {
                CreateFoldWayItem(FoldWay.Close),
                CreateFoldWayItem(FoldWay.TwoFold),
                CreateFoldWayItem(FoldWay.ThreeFold)
            };

            // The returned tasks are discarded; LoadAsync and ApplyAsync catch exceptions from the
            // service call themselves. RetryCommand repeats exactly the same load.
            LoadCommand = new DelegateCommand<object>(_ => _ = LoadAsync());
            ApplyCommand = new DelegateCommand<object>(_ => _ = ApplyAsync());
            RetryCommand = new DelegateCommand<object>(_ => _ = LoadAsync());
        }

        /// <summary>
        /// Refreshes fold-way combobox item names for a new MC UI language; the selected
        /// value is preserved and the selection is re-notified so the combobox updates.
        /// </summary>
        internal void RefreshFoldWayLocalization()
        {
            foreach (var item in FoldWayList)
            {
                // Items whose Data is not a FoldWay keep their name.
                if (item.Data is not FoldWay way)
                {
                    continue;
                }

                item.Name = AppResource.GetResource(GetFoldWayResourceKey(way));
            }

            // Raising the change once while the getter yields null and again with the real item
            // gives a binding two distinct values, null and then the same item.
            _suppressSelectedFoldWayItem = true;
            RaisePropertyChanged(nameof(SelectedFoldWayItem));
            _suppressSelectedFoldWayItem = false;
            RaisePropertyChanged(nameof(SelectedFoldWayItem));
        }

        /// <summary>
        /// Any value other than the two fold modes falls back to the Close key.
        /// </summary>
        private static string GetFoldWayResourceKey(FoldWay way) =>
            way switch
            {
                FoldWay.TwoFold => "PlayControl_FoldWay_TwoFold",
                FoldWay.ThreeFold => "PlayControl_FoldWay_ThreeFold",
                _ => "PlayControl_FoldWay_Close"
            };

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsError
        {
            get => _isError;
            set => SetProperty(ref _isError, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public bool IsApplyEnabled
        {
            get => _isApplyEnabled;
            set => SetProperty(ref _isApplyEnabled, value);
        }

        public bool IsApplyRotating
        {
            get => _isApplyRotating;
            set => SetProperty(ref _isApplyRotating, value);
        }

        public bool IsIoConfigSupported
        {
            get => _isIoConfigSupported;
            private set => SetProperty(ref _isIoConfigSupported, value);
        }

        public bool IsManualConfigSupported
        {
            get => _isManualConfigSupported;
            private set => SetProperty(ref _isManualConfigSupported, value);
        }

        /// <summary>
        /// Example: i/o supported, manual unsupported and TwoFold selected with monitoring off
        /// turns monitoring on; with i/o unsupported monitoring turns off whatever the fold way;
        /// with both supported it is left unchanged.
        /// </summary>
        public void SetCapabilities(bool isIoConfigSupported, bool isManualConfigSupported)
        {
            IsIoConfigSupported = isIoConfigSupported;
            IsManualConfigSupported = isManualConfigSupported;
            // The new flag is worked out in a local so MonitorIo is notified only when it really
            // changes; the field is written directly, and RefreshApplyEnabled runs once at the
            // end.
            bool monitorIo = _monitorIo;
            if (!IsIoConfigSupported)
            {
                monitorIo = false;
            }
            else if (!IsManualConfigSupported && _selectedFoldWay != FoldWay.Close)
            {
                monitorIo = true;
            }

            if (_monitorIo != monitorIo)
            {
                _monitorIo = monitorIo;
                RaisePropertyChanged(nameof(MonitorIo));
            }

            // Raised unconditionally, because both values depend on the capabilities that were
            // just set.
            RaisePropertyChanged(nameof(IsMonitorIoVisible));
            RaisePropertyChanged(nameof(IsMonitorIoEnabled));
            RefreshApplyEnabled();
        }

        public ObservableCollection<ComboBoxMenuItem> FoldWayList { get; }

        public ComboBoxMenuItem SelectedFoldWayItem
        {
            // Returns null while suppressed or when no item's Data equals the current fold way.
            get => _suppressSelectedFoldWayItem
                ? null
                : FoldWayList.FirstOrDefault(x => x.Data is FoldWay w && w == _selectedFoldWay);
            set
            {
                // Null, non-FoldWay data or an unchanged way returns early, so a null the binding
                // writes back during the suppressed notification leaves the selection as it was.
                if (value?.Data is not FoldWay way || way == _selectedFoldWay)
                {
                    return;
                }

                _selectedFoldWay = way;

                if (way == FoldWay.Close)
                {
                    // Closing folding forces i/o monitoring off
                    _monitorIo = false;
                    RaisePropertyChanged(nameof(MonitorIo));
                }
                else if (IsIoConfigSupported && !IsManualConfigSupported && !_monitorIo)
                {
                    // A locked switch in a fold mode shows the forced i/o monitoring
                    _monitorIo = true;
                    RaisePropertyChanged(nameof(MonitorIo));
                }

                RaisePropertyChanged(nameof(SelectedFoldWayItem));
                RaisePropertyChanged(nameof(IsMonitorIoVisible));
                RaisePropertyChanged(nameof(IsMonitorIoEnabled));
                RefreshApplyEnabled();
            }
        }

        public bool MonitorIo
        {
            get => _monitorIo;
            set
            {
                // The apply state is re-checked only when SetProperty returns true.
                if (SetProperty(ref _monitorIo, value))
                {
                    RefreshApplyEnabled();
                }
            }
        }

        /// <summary>
        /// Hidden for devices without the Ex flag.
        /// </summary>
        public bool IsMonitorIoVisible => _selectedFoldWay != FoldWay.Close && IsIoConfigSupported;

        /// <summary>
        /// Unlike IsMonitorIoVisible this also needs manual config, so the switch is visible but
        /// locked when i/o is supported and manual config is not.
        /// </summary>
        public bool IsMonitorIoEnabled =>
            _selectedFoldWay != FoldWay.Close && IsIoConfigSupported && IsManualConfigSupported;

        public ICommand LoadCommand { get; }

        public ICommand ApplyCommand { get; }

        public ICommand RetryCommand { get; }

        public async Task LoadAsync()
        {
            // Captured before the await and compared ordinally afterwards; a null SN on both sides
            // still counts as equal.
            var requestSn = PlayControlService.Instance.DeviceModel?.Sn;
            IsLoading = true;
            IsError = false;
            ErrorMessage = string.Empty;

            try
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, so every
                // property change below is wrapped in the dispatcher.
                ResultData<FoldScreenConfig> result = await PlayControlService.Instance
                    .GetFoldScreenConfigAsync()
                    .ConfigureAwait(false);
                await UiDispatcherHelper.InvokeAsync(() =>
                {
                    if (!string.Equals(requestSn, PlayControlService.Instance.DeviceModel?.Sn, StringComparison.Ordinal))
                    {
                        NLogHelper.LogDebug(
                            $"FoldScreen GET stale, drop sn={requestSn}");
                        return;
                    }

                    if (result.IsSuccess && result.Data != null)
                    {
                        // Fields are written directly instead of through the setters, so the
                        // device values are shown as read without the forcing rules or a dirty
                        // check after each change.
                        _baseline = result.Data;
                        FoldScreenUiState state = PlayControlService.MapFoldScreenFromDevice(result.Data);
                        _selectedFoldWay = state.FoldWay;
                        _monitorIo = state.MonitorIo;
                        RaisePropertyChanged(nameof(SelectedFoldWayItem));
                        RaisePropertyChanged(nameof(MonitorIo));
                        RaisePropertyChanged(nameof(IsMonitorIoVisible));
                        RaisePropertyChanged(nameof(IsMonitorIoEnabled));
                        NLogHelper.LogInfo(
                            $"FoldScreen GET ok foldSpecialMode={result.Data.FoldSpecialMode}");
                    }
                    else
                    {
                        IsError = true;
                        // Falls back to a generic localized text when the result has no message.
                        ErrorMessage = result.Message ?? AppResource.GetResource("Common_RequestFailed");
                        NLogHelper.LogError($"FoldScreen GET failed: {ErrorMessage}", null);
                    }

                    // IsLoading must be cleared before RefreshApplyEnabled, since the enable check
                    // requires it to be false; after a failure IsError keeps apply disabled.
                    IsLoading = false;
                    RefreshApplyEnabled();
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await UiDispatcherHelper.InvokeAsync(() =>
                {
                    if (!string.Equals(requestSn, PlayControlService.Instance.DeviceModel?.Sn, StringComparison.Ordinal))
                    {
                        NLogHelper.LogDebug(
                            $"FoldScreen GET exception stale, drop sn={requestSn}");
                        return;
                    }

                    IsLoading = false;
                    IsError = true;
                    ErrorMessage = ex.Message;
                    NLogHelper.LogError("FoldScreen GET exception", ex);
                }).ConfigureAwait(false);
            }
        }

        public async Task ApplyAsync()
        {
            // Returns early while a set is still running or when there is nothing to apply.
            if (!IsApplyEnabled || IsApplyRotating)
            {
                return;
            }

            var requestSn = PlayControlService.Instance.DeviceModel?.Sn;
            IsApplyRotating = true;

            try
            {
                FoldScreenUiState state = CollectUiState();
                // The request is derived from the current UI state combined with the stored
                // baseline.
                FoldScreenConfig request = PlayControlService.BuildFoldScreenSetRequest(state, _baseline);

                ResultData<FoldScreenConfig> result = await PlayControlService.Instance
                    .SetFoldScreenConfigAsync(request)
                    .ConfigureAwait(false);
                await UiDispatcherHelper.InvokeAsync(() =>
                {
                    if (!string.Equals(requestSn, PlayControlService.Instance.DeviceModel?.Sn, StringComparison.Ordinal))
                    {
                        NLogHelper.LogDebug(
                            $"FoldScreen SET stale, drop sn={requestSn}");
                        // IsApplyRotating is cleared even for a dropped stale result, so the busy
                        // indicator does not stay on.
                        IsApplyRotating = false;
                        return;
                    }

                    if (result.IsSuccess)
                    {
                        // Falls back to the sent request when the device returns no data, so the
                        // next dirty check compares against what was applied.
                        _baseline = result.Data ?? request;
                        RefreshApplyEnabled();
                        ResultBox.Instance.ShowResult(AppResource.GetResource("FoldEdit_ApplySuccess"), ResultType.Success);
                        NLogHelper.LogInfo("FoldScreen SET success");
                    }
                    else
                    {
                        // Result code -1004 selects the timeout message; every other failure code
                        // shows the generic error-code message.
                        string msgKey = result.Code == -1004
                            ? "ScreenCtl_SetErrorTimeout"
                            : "ScreenCtl_SetReturnErrorCode";
                        ResultBox.Instance.ShowResult(AppResource.GetResource(msgKey), ResultType.Warning);
                        NLogHelper.LogError($"FoldScreen SET failed: {result.Message}", null);
                    }

                    IsApplyRotating = false;
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await UiDispatcherHelper.InvokeAsync(() =>
                {
                    if (!string.Equals(requestSn, PlayControlService.Instance.DeviceModel?.Sn, StringComparison.Ordinal))
                    {
                        NLogHelper.LogDebug(
                            $"FoldScreen SET exception stale, drop sn={requestSn}");
                        IsApplyRotating = false;
                        return;
                    }

                    IsApplyRotating = false;
                    ResultBox.Instance.ShowResult(
                        AppResource.GetResource("ScreenCtl_SetReturnErrorCode"),
                        ResultType.Warning);
                    NLogHelper.LogError("FoldScreen SET exception", ex);
                }).ConfigureAwait(false);
            }
        }

        private FoldScreenUiState CollectUiState()
        {
            // Example: Close gives false; TwoFold with i/o supported, manual unsupported and
            // _monitorIo false gives true; TwoFold without i/o support gives false.
            return new FoldScreenUiState
            {
                FoldWay = _selectedFoldWay,
                // Same rule as the switch handler: an unconfigurable manual selector means the
                // only legal "fold set" value is the forced i/o on the device.
                MonitorIo = _selectedFoldWay != FoldWay.Close && IsIoConfigSupported
                            && (_monitorIo || !IsManualConfigSupported)
            };
        }

        private void RefreshApplyEnabled()
        {
            // Apply is disabled during a load or after a load error, and otherwise follows
            // PlayControlService.IsFoldScreenDirty.
            IsApplyEnabled = !IsLoading
                && !IsError
                && PlayControlService.IsFoldScreenDirty(_baseline, CollectUiState());
        }

        private static ComboBoxMenuItem CreateFoldWayItem(FoldWay way)
        {
            string key = GetFoldWayResourceKey(way);
            return new ComboBoxMenuItem
            {
                Name = AppResource.GetResource(key),
                Data = way,
                CanEdit = false,
                IsCustom = false
            };
        }
    }
}
