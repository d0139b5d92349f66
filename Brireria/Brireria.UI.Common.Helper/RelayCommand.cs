/*
 * Wraps one delegate as an ICommand: Execute passes the parameter straight through, and the empty
 * CanExecuteChanged accessors drop subscribers because availability never changes.
 */
using System.Windows.Input;

namespace Brireria.UI.Common.Helper;

/// <summary>
/// 总可执行的命令，执行时把参数交给 execute
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object> _execute;

    public RelayCommand(Action<object> execute)
    {
        _execute = execute;
    }

    public event EventHandler CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object parameter) => true;

    public void Execute(object parameter) => _execute(parameter);
}
