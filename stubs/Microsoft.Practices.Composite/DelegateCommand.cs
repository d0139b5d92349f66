// Stand-in for Prism 2 (Composite Application Library), which NuGet doesn't serve here: its
// DelegateCommand<T> from Microsoft.Practices.Composite.Presentation, the members the UI parts call.
// It stays WPF-free; CanExecuteChanged is raised on the thread (context) that built the command.
using System.Windows.Input;

namespace Microsoft.Practices.Composite.Presentation.Commands;

public class DelegateCommand<T> : ICommand
{
    private readonly Action<T> _executeMethod;
    private readonly Func<T, bool> _canExecuteMethod;
    private readonly SynchronizationContext _context = SynchronizationContext.Current;

    public DelegateCommand(Action<T> executeMethod) : this(executeMethod, null)
    {
    }

    public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
    {
        if (executeMethod == null && canExecuteMethod == null)
            throw new ArgumentNullException(nameof(executeMethod));
        _executeMethod = executeMethod;
        _canExecuteMethod = canExecuteMethod;
    }

    public event EventHandler CanExecuteChanged;

    public bool CanExecute(T parameter) => _canExecuteMethod == null || _canExecuteMethod(parameter);

    public void Execute(T parameter) => _executeMethod?.Invoke(parameter);

    public void RaiseCanExecuteChanged()
    {
        if (_context != null && _context != SynchronizationContext.Current)
            _context.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
        else
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    // A null parameter becomes default(T), so commands over value types (Guid) take it too.
    bool ICommand.CanExecute(object parameter) => CanExecute(parameter == null ? default : (T)parameter);

    void ICommand.Execute(object parameter) => Execute(parameter == null ? default : (T)parameter);
}
