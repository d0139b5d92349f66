/*
 * Attribute naming the view model type for a page class. It only stores the type, and derived
 * pages inherit it.
 */
namespace Brireria.Base.FrameRouter.Attributes;

/// <summary>
/// 页面绑定的视图模型类型，路由注册时一并注入DI容器
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class InjectViewModel : Attribute
{
    public Type ViewModelType { get; }

    public InjectViewModel(Type viewModelType)
    {
        ViewModelType = viewModelType;
    }
}
