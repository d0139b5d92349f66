/*
 * Attribute that stores the auth action type for a page class. It holds only the type, and
 * subclasses inherit it.
 */
namespace Brireria.Base.FrameRouter.Attributes;

/// <summary>
/// 页面需要认证，AuthClassType 为实现 IPageAuthAction 的类型
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class RequiresAuthAttribute : Attribute
{
    public Type AuthClassType { get; }

    public RequiresAuthAttribute(Type authClassType)
    {
        AuthClassType = authClassType;
    }
}
