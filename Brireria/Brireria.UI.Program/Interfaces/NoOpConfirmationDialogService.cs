/*
 * Fallback confirmation service that shows nothing and answers every Confirm call with false; one
 * shared Instance serves all callers.
 */
namespace Brireria.UI.Program.Interfaces;

/// <summary>
/// 没有视图时的确认服务：不弹框，不确认
/// </summary>
public sealed class NoOpConfirmationDialogService : IConfirmationDialogService
{
    public static NoOpConfirmationDialogService Instance { get; } = new NoOpConfirmationDialogService();

    public bool Confirm(string titleKey, string contentKey) => false;
}
