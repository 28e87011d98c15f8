// Stand-in for Prism's DelegateCommand (the Prism library is not served by the package registry here).
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace Prism.Commands;

/// <summary>
/// Shared part of the commands: CanExecuteChanged raised on the thread that created the command,
/// and re-raised when an observed property changes.
/// </summary>
public abstract class DelegateCommandBase : ICommand
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;

    public event EventHandler? CanExecuteChanged;

    bool ICommand.CanExecute(object? parameter) => CanExecuteCore(parameter);

    void ICommand.Execute(object? parameter) => ExecuteCore(parameter);

    protected abstract bool CanExecuteCore(object? parameter);

    protected abstract void ExecuteCore(object? parameter);

    /// <summary>
    /// Bound controls re-query CanExecute; a call from another thread is posted to the creating
    /// (UI) thread.
    /// </summary>
    public void RaiseCanExecuteChanged()
    {
        var handler = CanExecuteChanged;
        if (handler == null)
            return;

        if (_context != null && _context != SynchronizationContext.Current)
            _context.Post(_ => handler(this, EventArgs.Empty), null);
        else
            handler(this, EventArgs.Empty);
    }

    /// <summary>
    /// Hooks PropertyChanged of the object that owns the property named in <c>() =&gt; Property</c>.
    /// </summary>
    protected void ObservePropertyCore(LambdaExpression propertyExpression)
    {
        if (propertyExpression.Body is not MemberExpression { Expression: not null } member)
            throw new ArgumentException("The expression must name a property, as in () => Property.", nameof(propertyExpression));

        var owner = Expression.Lambda<Func<object?>>(Expression.Convert(member.Expression, typeof(object))).Compile()();
        if (owner is not INotifyPropertyChanged notifier)
            throw new ArgumentException("The property's owner does not implement INotifyPropertyChanged.", nameof(propertyExpression));

        var name = member.Member.Name;
        notifier.PropertyChanged += (_, e) =>
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
                RaiseCanExecuteChanged();
        };
    }
}

/// <summary>A command without a parameter.</summary>
public class DelegateCommand : DelegateCommandBase
{
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    public DelegateCommand(Action executeMethod)
        : this(executeMethod, () => true)
    {
    }

    public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
    {
        _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
    }

    public void Execute() => _execute();

    public bool CanExecute() => _canExecute();

    /// <summary>Re-queries CanExecute whenever the named property changes.</summary>
    public DelegateCommand ObservesProperty<TType>(Expression<Func<TType>> propertyExpression)
    {
        ObservePropertyCore(propertyExpression);
        return this;
    }

    protected override bool CanExecuteCore(object? parameter) => CanExecute();

    protected override void ExecuteCore(object? parameter) => Execute();
}

/// <summary>A command whose parameter is cast to T; a null parameter arrives as null.</summary>
public class DelegateCommand<T> : DelegateCommandBase
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool> _canExecute;

    public DelegateCommand(Action<T> executeMethod)
        : this(executeMethod, _ => true)
    {
    }

    public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
    {
        _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
    }

    public void Execute(T parameter) => _execute(parameter);

    public bool CanExecute(T parameter) => _canExecute(parameter);

    /// <summary>Re-queries CanExecute whenever the named property changes.</summary>
    public DelegateCommand<T> ObservesProperty<TType>(Expression<Func<TType>> propertyExpression)
    {
        ObservePropertyCore(propertyExpression);
        return this;
    }

    protected override bool CanExecuteCore(object? parameter) => CanExecute((T)parameter!);

    protected override void ExecuteCore(object? parameter) => Execute((T)parameter!);
}
