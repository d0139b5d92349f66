namespace Brireria.Core.Program.Models.Enums;

/// <summary>
/// 文档类型
/// </summary>
public enum OfficeDataType
{
    Word,
    Excel,
    Ppt,
    Pdf,
}
