namespace Brireria.Core.Program.Models.JsonModel;

/// <summary>
/// 页面入场动画
/// </summary>
public class InAnimation
{
}

/// <summary>
/// 页面出场动画
/// </summary>
public class OutAnimation
{
}
