using System.Windows.Input;

namespace zalrora.ViewModels
{
    /// <summary>A command that runs the action it is given; PANav's click command.</summary>
    public class RelayCommand : ICommand
    {
        readonly Action<object?> execute;

        public RelayCommand(Action<object?> execute) => this.execute = execute;

        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => execute(parameter);
    }
}
