/*
 * Abstraction over a yes/no confirmation prompt whose text comes from resource keys.
 */
namespace Brireria.UI.Program.Interfaces;

/// <summary>
/// 确认对话框（标题与内容均为资源键），返回用户是否确认
/// </summary>
public interface IConfirmationDialogService
{
    bool Confirm(string titleKey, string contentKey);
}
