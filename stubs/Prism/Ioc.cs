// Stand-in for Prism (Prism.Core/Prism.Wpf/Prism.Unity): container abstraction on the Unity container,
// modules and PrismApplication, which builds the container and calls the app's overrides in order.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Unity;
using Unity.Lifetime;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);
        object Resolve(Type type, string name);
        T Resolve<T>() => (T)Resolve(typeof(T));
    }

    public interface IContainerRegistry
    {
        IContainerRegistry Register(Type from, Type to);
        IContainerRegistry Register(Type from, Type to, string name);
        IContainerRegistry RegisterSingleton(Type from, Type to);
        IContainerRegistry RegisterInstance(Type type, object instance);
        IContainerRegistry Register(Type type, Func<object> factoryMethod);

        IContainerRegistry Register<T>() => Register(typeof(T), typeof(T));
        IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom => Register(typeof(TFrom), typeof(TTo));
        IContainerRegistry RegisterSingleton<T>() => RegisterSingleton(typeof(T), typeof(T));
        IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom => RegisterSingleton(typeof(TFrom), typeof(TTo));
        IContainerRegistry RegisterInstance<T>(T instance) => RegisterInstance(typeof(T), instance);
        IContainerRegistry Register<T>(Func<object> factoryMethod) => Register(typeof(T), factoryMethod);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry { }

    /// <summary>Registrations of navigation views, dialogs and dialog windows.</summary>
    public static class ContainerExtensions
    {
        /// <summary>Makes the view reachable by IRegionManager.RequestNavigate under the name (default: its type name).</summary>
        public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry registry, string name = null)
            => registry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);

        /// <summary>Makes the view reachable by IDialogService under the name (default: its type name).</summary>
        public static IContainerRegistry RegisterDialog<TView>(this IContainerRegistry registry, string name = null)
            => registry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);

        public static IContainerRegistry RegisterDialog<TView, TViewModel>(this IContainerRegistry registry, string name = null)
            where TViewModel : IDialogAware
        {
            ViewModelLocator.Register(typeof(TView), typeof(TViewModel));
            return registry.RegisterDialog<TView>(name);
        }

        /// <summary>Without a name the window becomes the default host of every dialog.</summary>
        public static IContainerRegistry RegisterDialogWindow<TWindow>(this IContainerRegistry registry, string name = null)
            where TWindow : IDialogWindow
            => string.IsNullOrEmpty(name)
                ? registry.Register(typeof(IDialogWindow), typeof(TWindow))
                : registry.Register(typeof(IDialogWindow), typeof(TWindow), name);
    }
}

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
        void OnInitialized(IContainerProvider containerProvider);
    }

    public interface IModuleCatalog
    {
        IEnumerable<Type> Modules { get; }
        IModuleCatalog AddModule(Type moduleType);
    }

    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<Type> _modules = new();

        public IEnumerable<Type> Modules => _modules;

        public IModuleCatalog AddModule(Type moduleType)
        {
            if (!typeof(IModule).IsAssignableFrom(moduleType))
                throw new ArgumentException($"{moduleType} does not implement IModule.", nameof(moduleType));
            // A type added twice is silently kept once here; Prism's catalog rejects duplicate
            // modules with a DuplicateModuleException when it is validated.
            if (!_modules.Contains(moduleType)) _modules.Add(moduleType);
            return this;
        }
    }
}

namespace Prism.Unity
{
    public class UnityContainerExtension : IContainerExtension
    {
        public UnityContainerExtension() : this(new UnityContainer()) { }
        public UnityContainerExtension(IUnityContainer container) => Instance = container;

        public IUnityContainer Instance { get; }

        public object Resolve(Type type) => Instance.Resolve(type, null);
        public object Resolve(Type type, string name) => Instance.Resolve(type, name);

        public IContainerRegistry Register(Type from, Type to) => Register(from, to, null);

        public IContainerRegistry Register(Type from, Type to, string name)
        {
            Instance.RegisterType(from, to, name, null);
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type from, Type to)
        {
            Instance.RegisterType(from, to, null, new ContainerControlledLifetimeManager());
            return this;
        }

        public IContainerRegistry RegisterInstance(Type type, object instance)
        {
            Instance.RegisterInstance(type, null, instance, new ContainerControlledLifetimeManager());
            return this;
        }

        /// <summary>Transient: the factory runs on every resolve.</summary>
        public IContainerRegistry Register(Type type, Func<object> factoryMethod)
        {
            Instance.RegisterFactory(type, _ => factoryMethod());
            return this;
        }
    }

    /// <summary>
    /// The application class: OnStartup builds the Unity container, registers Prism's services, then calls
    /// RegisterTypes, ConfigureModuleCatalog, the modules' RegisterTypes, CreateShell, InitializeShell,
    /// the modules' OnInitialized and OnInitialized.
    /// </summary>
    public abstract class PrismApplication : Application
    {
        private IContainerExtension _container;
        private Window _shell;

        public IContainerProvider Container => _container;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _container = CreateContainerExtension();
            var catalog = new ModuleCatalog();
            RegisterRequiredTypes(_container, catalog);
            RegisterTypes(_container);
            ConfigureModuleCatalog(catalog);

            // Modules are created in the order they were added, all at startup; the stub knows no
            // module dependencies or on-demand loading, which Prism's catalog supports.
            var modules = catalog.Modules.Select(type => (IModule)_container.Resolve(type)).ToList();
            // Every module's RegisterTypes runs here, before the shell exists, and OnInitialized
            // runs only after the shell; Prism instead initializes modules after InitializeShell,
            // calling each module's RegisterTypes and then its OnInitialized in turn.
            foreach (var module in modules) module.RegisterTypes(_container);

            // A null shell means the app showed another window itself (licence, connection settings).
            _shell = CreateShell();
            // The shell's view model is not auto-wired here, unlike Prism, which auto-wires the
            // shell before giving it the region manager.
            if (_shell != null)
            {
                RegionManager.SetRegionManager(_shell, _container.Resolve<IRegionManager>());
                InitializeShell(_shell);
            }

            foreach (var module in modules) module.OnInitialized(_container);
            OnInitialized();
        }

        protected virtual IContainerExtension CreateContainerExtension() => new UnityContainerExtension();

        private static void RegisterRequiredTypes(IContainerExtension container, IModuleCatalog catalog)
        {
            container.RegisterInstance(typeof(IContainerExtension), container);
            container.RegisterInstance(typeof(IContainerProvider), container);
            container.RegisterInstance(typeof(IContainerRegistry), container);
            container.RegisterInstance(typeof(IModuleCatalog), catalog);
            var regionManager = new RegionManager(container);
            RegionManager.Default = regionManager;
            container.RegisterInstance(typeof(RegionManager), regionManager);
            container.RegisterInstance(typeof(IRegionManager), regionManager);
            container.RegisterInstance(typeof(IRegionViewRegistry), regionManager);
            container.RegisterSingleton(typeof(IEventAggregator), typeof(EventAggregator));
            container.RegisterSingleton(typeof(IDialogService), typeof(DialogService));
            container.Register(typeof(IDialogWindow), typeof(DefaultDialogWindow));
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog) { }

        protected abstract Window CreateShell();

        protected virtual void InitializeShell(Window shell) => MainWindow = shell;

        /// <summary>Shows the shell, when there is one.</summary>
        protected virtual void OnInitialized() => _shell?.Show();
    }
}
