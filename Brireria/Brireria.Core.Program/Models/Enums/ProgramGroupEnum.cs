namespace Brireria.Core.Program.Models.Enums;

/// <summary>
/// 节目所在的分组（PlayListData.GroupType）
/// </summary>
public enum ProgramGroupEnum
{
}
