// Stand-in for Prism (Prism.Core/Prism.Wpf/Prism.Unity): BindableBase, DelegateCommand, the event aggregator,
// the parameter bag behind DialogParameters/NavigationParameters and the AddRange the callers use on collections.
// Written from FenraTor's callers; nothing here touches WPF, so it also runs where WPF does not.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Prism.Mvvm
{
    /// <summary>
    /// View models derive from BindableBase, commands raise CanExecuteChanged when observed
    /// properties report a change, and the aggregator keeps one pub/sub event per type, which
    /// delivers payloads synchronously to its subscribers.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
            => SetProperty(ref storage, value, null, propertyName);

        protected virtual bool SetProperty<T>(ref T storage, T value, Action onChanged, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            onChanged?.Invoke();
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
            => OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args) => PropertyChanged?.Invoke(this, args);
    }
}

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        // CanExecuteChanged goes back to the thread that built the command (the UI thread for view models).
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private readonly int _threadId = Environment.CurrentManagedThreadId;

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler == null) return;
            if (_context == null || Environment.CurrentManagedThreadId == _threadId) handler(this, EventArgs.Empty);
            else _context.Post(_ => handler(this, EventArgs.Empty), null);
        }

        void ICommand.Execute(object parameter) => Execute(parameter);
        bool ICommand.CanExecute(object parameter) => CanExecute(parameter);
        protected abstract void Execute(object parameter);
        protected abstract bool CanExecute(object parameter);

        /// <summary>Hooks PropertyChanged of each owner along the member chain of the expression.</summary>
        protected void Observe(Expression body)
        {
            var member = Unwrap(body) as MemberExpression;
            if (member == null) throw new ArgumentException("ObservesProperty needs a property expression, e.g. () => Name.");
            // Each owner along the chain is evaluated and hooked once, when ObservesProperty runs,
            // and the hooks are never removed. Prism's own observer follows a replaced
            // intermediate object and throws when the same property is observed twice, and neither
            // happens here.
            while (member != null)
            {
                var ownerExpression = Unwrap(member.Expression);
                var owner = ownerExpression switch
                {
                    null => null,
                    ConstantExpression constant => constant.Value,
                    _ => Expression.Lambda(ownerExpression).Compile().DynamicInvoke()
                };
                var name = member.Member.Name;
                if (owner is INotifyPropertyChanged notifier)
                    notifier.PropertyChanged += (_, e) =>
                    {
                        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name) RaiseCanExecuteChanged();
                    };
                member = ownerExpression as MemberExpression;
            }
        }

        private static Expression Unwrap(Expression expression)
            => expression is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : expression;
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public DelegateCommand(Action executeMethod) : this(executeMethod, () => true) { }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute() => _execute();
        public bool CanExecute() => _canExecute();
        protected override void Execute(object parameter) => Execute();
        protected override bool CanExecute(object parameter) => CanExecute();

        public DelegateCommand ObservesProperty<TType>(Expression<Func<TType>> propertyExpression)
        {
            Observe(propertyExpression.Body);
            return this;
        }
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public DelegateCommand(Action<T> executeMethod) : this(executeMethod, _ => true) { }

        /// <summary>
        /// Any T is accepted here, value types included, and a null parameter becomes default(T);
        /// Prism's own constructor throws when T is a value type that is not Nullable.
        /// </summary>
        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute(T parameter) => _execute(parameter);
        public bool CanExecute(T parameter) => _canExecute(parameter);
        protected override void Execute(object parameter) => Execute(parameter is null ? default : (T)parameter);
        protected override bool CanExecute(object parameter) => CanExecute(parameter is null ? default : (T)parameter);

        public DelegateCommand<T> ObservesProperty<TType>(Expression<Func<TType>> propertyExpression)
        {
            Observe(propertyExpression.Body);
            return this;
        }
    }
}

namespace Prism.Events
{
    public abstract class EventBase { }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var found))
                    _events[typeof(TEventType)] = found = new TEventType();
                return (TEventType)found;
            }
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<(Action<TPayload> Action, Predicate<TPayload> Filter)> _subscriptions = new();

        /// <summary>
        /// Subscribers are held by strong references until Unsubscribe, and no SubscriptionToken is
        /// returned, whereas Prism's Subscribe keeps only a weak reference by default and returns a
        /// token.
        /// </summary>
        public void Subscribe(Action<TPayload> action, Predicate<TPayload> filter = null)
        {
            ArgumentNullException.ThrowIfNull(action);
            lock (_subscriptions) _subscriptions.Add((action, filter));
        }

        public void Unsubscribe(Action<TPayload> action)
        {
            lock (_subscriptions) _subscriptions.RemoveAll(s => s.Action == action);
        }

        /// <summary>Delivers the payload on the publishing thread to every subscriber whose filter accepts it.</summary>
        public void Publish(TPayload payload)
        {
            (Action<TPayload> Action, Predicate<TPayload> Filter)[] subscribers;
            lock (_subscriptions) subscribers = _subscriptions.ToArray();
            foreach (var (action, filter) in subscribers)
                if (filter == null || filter(payload)) action(payload);
        }
    }
}

namespace Prism.Common
{
    /// <summary>Ordered key/value bag shared by DialogParameters and NavigationParameters.</summary>
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new();

        public void Add(string key, object value) => _entries.Add(new KeyValuePair<string, object>(key, value));
        public bool ContainsKey(string key) => _entries.Any(e => e.Key == key);

        /// <summary>The value stored under the key, converted to T; default(T) when the key is missing.</summary>
        public T GetValue<T>(string key) => TryGetValue(key, out T value) ? value : default;

        public bool TryGetValue<T>(string key, out T value)
        {
            foreach (var entry in _entries)
                if (entry.Key == key)
                {
                    value = Convert<T>(entry.Value);
                    return true;
                }
            value = default;
            return false;
        }

        private static T Convert<T>(object value)
        {
            if (value is null) return default;
            if (value is T typed) return typed;
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target.IsEnum)
                return (T)(value is string text ? Enum.Parse(target, text, true) : Enum.ToObject(target, value));
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                return (T)System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            return (T)value;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace System.Collections.Generic
{
    // In this namespace (a global using) so that every BindingList/ObservableCollection caller reaches it.
    public static class PrismCollectionExtensions
    {
        public static Collection<T> AddRange<T>(this Collection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items.ToList()) collection.Add(item);
            return collection;
        }
    }
}
