// Stand-in for Prism (Prism.Core/Prism.Wpf/Prism.Unity): the dialog service. It resolves the view registered
// under a name, gives it its view model, hosts it in the named (or default) dialog window, passes the
// parameters and hands the result to the callback.
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Services.Dialogs
{
    /// <summary>
    /// Prism's ButtonResult also has Abort = 3, Retry = 4 and Ignore = 5; this stub leaves those
    /// values out, so code that names them does not build here.
    /// </summary>
    public enum ButtonResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    /// <summary>
    /// Only Add, ContainsKey and GetValue are declared here; Prism's dialog parameters also offer
    /// TryGetValue, GetValues, Count and Keys.
    /// </summary>
    public interface IDialogParameters
    {
        void Add(string key, object value);
        bool ContainsKey(string key);
        T GetValue<T>(string key);
    }

    public class DialogParameters : ParametersBase, IDialogParameters { }

    public interface IDialogResult
    {
        ButtonResult Result { get; }
        IDialogParameters Parameters { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult() : this(ButtonResult.None) { }
        public DialogResult(ButtonResult result) : this(result, new DialogParameters()) { }

        public DialogResult(ButtonResult result, IDialogParameters parameters)
        {
            Result = result;
            Parameters = parameters ?? new DialogParameters();
        }

        public ButtonResult Result { get; }
        public IDialogParameters Parameters { get; }
    }

    public interface IDialogAware
    {
        string Title { get; }
        event Action<IDialogResult> RequestClose;
        bool CanCloseDialog();
        void OnDialogClosed();
        void OnDialogOpened(IDialogParameters parameters);
    }

    public interface IDialogWindow
    {
        object Content { get; set; }
        object DataContext { get; set; }
        Window Owner { get; set; }
        Style Style { get; set; }
        IDialogResult Result { get; set; }
        event RoutedEventHandler Loaded;
        event EventHandler Closed;
        event CancelEventHandler Closing;
        void Close();
        void Show();
        bool? ShowDialog();
    }

    public interface IDialogService
    {
        void Show(string name, IDialogParameters parameters = null, Action<IDialogResult> callback = null, string windowName = null);
        void ShowDialog(string name, IDialogParameters parameters = null, Action<IDialogResult> callback = null, string windowName = null);
    }

    /// <summary>The host used when no window name is given and no default dialog window was registered.</summary>
    public class DefaultDialogWindow : Window, IDialogWindow
    {
        public DefaultDialogWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
        }

        public IDialogResult Result { get; set; }
    }

    public class DialogService : IDialogService
    {
        private readonly IContainerProvider _container;

        public DialogService(IContainerProvider container) => _container = container;

        public void Show(string name, IDialogParameters parameters = null, Action<IDialogResult> callback = null, string windowName = null)
            => Open(name, parameters, callback, windowName, modal: false);

        public void ShowDialog(string name, IDialogParameters parameters = null, Action<IDialogResult> callback = null, string windowName = null)
            => Open(name, parameters, callback, windowName, modal: true);

        private void Open(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName, bool modal)
        {
            if (_container.Resolve(typeof(object), name) is not FrameworkElement view)
                throw new InvalidOperationException($"No dialog view is registered under the name '{name}'.");
            if (view.ReadLocalValue(FrameworkElement.DataContextProperty) == DependencyProperty.UnsetValue)
                ViewModelLocator.AutoWire(view, _container.Resolve);
            if (view.DataContext is not IDialogAware viewModel)
                throw new InvalidOperationException($"The view model of dialog '{name}' must implement IDialogAware.");

            var window = (IDialogWindow)_container.Resolve(typeof(IDialogWindow), string.IsNullOrEmpty(windowName) ? null : windowName);
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
            if (owner != null && !ReferenceEquals(owner, window) && owner.IsVisible) window.Owner = owner;
            // The window's Style is never set in this stub, whereas Prism's service applies the
            // view's Dialog.WindowStyle attached property to the window before showing it.
            window.Content = view;
            window.DataContext = viewModel;
            if (window is Window host && BindingOperations.GetBindingExpression(host, Window.TitleProperty) == null)
                host.SetBinding(Window.TitleProperty, new Binding(nameof(IDialogAware.Title)));

            Action<IDialogResult> requestClose = null;
            requestClose = result =>
            {
                if (window is System.Windows.Threading.DispatcherObject ui && !ui.CheckAccess())
                {
                    ui.Dispatcher.Invoke(() => requestClose(result));
                    return;
                }
                if (!viewModel.CanCloseDialog()) return;
                window.Result = result;
                window.Close();
            };
            CancelEventHandler closing = (_, e) => e.Cancel |= !viewModel.CanCloseDialog();
            EventHandler closed = null;
            closed = (_, _) =>
            {
                window.Closed -= closed;
                window.Closing -= closing;
                viewModel.RequestClose -= requestClose;
                viewModel.OnDialogClosed();
                // Closed by the window's own close button: no result was requested, so None.
                callback?.Invoke(window.Result ?? new DialogResult());
                window.DataContext = null;
                window.Content = null;
            };
            viewModel.RequestClose += requestClose;
            window.Closing += closing;
            window.Closed += closed;

            viewModel.OnDialogOpened(parameters ?? new DialogParameters());
            if (modal) window.ShowDialog();
            else window.Show();
        }
    }
}
