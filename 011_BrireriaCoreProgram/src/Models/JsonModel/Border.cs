namespace Brireria.Core.Program.Models.JsonModel;

/// <summary>
/// 页面边框
/// </summary>
public class Border
{
}
