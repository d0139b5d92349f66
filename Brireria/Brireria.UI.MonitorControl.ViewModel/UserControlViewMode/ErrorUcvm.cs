/*
 * Drives a loading and error overlay. SetWorking shows the "refreshing" image, SetFail shows the
 * error and switches to the "refresh" image, and SetSuccess hides both. SetSuccess and SetFail
 * report true or false to OnCompleteAction. RefreshCommand only forwards to RetryAction, so the
 * owner supplies the retry work and then calls these state methods again.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    public class ErrorUcvm : LifecycleViewModelBase
    {
        /// <summary>
        /// Looked up in the resource dictionary on every read rather than cached, with null passed
        /// as the fallback value.
        /// </summary>
        private ImageSource _refreshImage
        {
            get
            {
                return ResourceDictionaryManager.GetResourceObj("RefreshImage", (ImageSource)null);
            }
        }

        private ImageSource _refreshingImage
        {
            get
            {
                return ResourceDictionaryManager.GetResourceObj("RefreshingImage", (ImageSource)null);
            }
        }

        public Visibility ImgaeVisible
        {
            get => _imgaeVisible;
            set => SetProperty(ref _imgaeVisible, value);
        }

        public ImageSource StateImage
        {
            get => _stateImage;
            set => SetProperty(ref _stateImage, value);
        }

        public Visibility ErrorVisible
        {
            get => _errorVisible;
            set => SetProperty(ref _errorVisible, value);
        }

        private ICommand _refreshCommand;
        public ICommand RefreshCommand
        {
            get
            {
                // Built on first read and then reused; its can-execute check returns true in every
                // case.
                return _refreshCommand ??= new DelegateCommand<object>(AgainCommand, (arg) => true);
            }
        }

        private Visibility _imgaeVisible = Visibility.Collapsed;
        /// <summary>
        /// The initial image is the refreshing one, but it stays collapsed until SetWorking or
        /// SetFail makes it visible.
        /// </summary>
        private ImageSource _stateImage = ResourceDictionaryManager.GetResourceObj<ImageSource>("RefreshingImage");
        private Visibility _errorVisible = Visibility.Collapsed;
        /// <summary>
        /// Called after the visibility changes, with true from SetSuccess and false from SetFail.
        /// </summary>
        public Action<bool> OnCompleteAction;

        public Action RetryAction { get; set; }

        /// <summary>
        /// ErrorVisible is left unchanged, so an error shown by SetFail stays visible during a
        /// retry until SetSuccess hides it.
        /// </summary>
        public void SetWorking()
        {
            StateImage = _refreshingImage;
            ImgaeVisible = Visibility.Visible;
        }

        public void SetSuccess()
        {
            ErrorVisible = Visibility.Collapsed;
            ImgaeVisible = Visibility.Collapsed;
            OnCompleteAction?.Invoke(true);
        }

        public void SetFail()
        {
            ErrorVisible = Visibility.Visible;
            StateImage = _refreshImage;
            ImgaeVisible = Visibility.Visible;
            OnCompleteAction?.Invoke(false);
        }

        private void AgainCommand(object obj)
        {
            // Does nothing when no RetryAction has been assigned.
            RetryAction?.Invoke();
        }
    }
}
