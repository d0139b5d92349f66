namespace Brireria.Base.Uitls.Models;

/// <summary>
/// 带加载/卸载生命周期的视图模型基类：视图加载时调 OnLoaded，卸载时调 OnUnLoad
/// </summary>
public class LifecycleViewModelBase : ViewModelBase
{
    private bool _isLoaded;

    public bool IsLoaded
    {
        get => _isLoaded;
        protected set => SetProperty(ref _isLoaded, value);
    }

    public virtual void OnLoaded() => IsLoaded = true;

    public virtual void OnUnLoad() => IsLoaded = false;
}
