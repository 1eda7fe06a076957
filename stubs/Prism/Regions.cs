// Stand-in for Prism (Prism.Core/Prism.Wpf/Prism.Unity): regions (RegionManager.RegionName on a ContentControl,
// ItemsControl or MenuItem gets the views registered for that name, in ViewSortHint order), region navigation,
// the view-model locator and the XAML namespace http://prismlibrary.com/.
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using Prism.Common;
using Prism.Ioc;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Unity")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
[assembly: XmlnsPrefix("http://prismlibrary.com/", "prism")]

namespace Prism.Mvvm
{
    /// <summary>Finds a view's view model: the registered one, else XView -> XViewModel (Views -> ViewModels namespace).</summary>
    public static class ViewModelLocator
    {
        private static readonly Dictionary<Type, Type> Registered = new();
        public static void Register(Type viewType, Type viewModelType) => Registered[viewType] = viewModelType;

        public static Type GetViewModelType(Type viewType)
        {
            if (Registered.TryGetValue(viewType, out var registered)) return registered;
            var name = viewType.Name + (viewType.Name.EndsWith("View") ? "Model" : "ViewModel");
            var ns = viewType.Namespace ?? "";
            // When no type exists in the ViewModels namespace, the stub also tries the view's own
            // namespace, which Prism's default convention does not.
            return viewType.Assembly.GetType(ns.Replace(".Views", ".ViewModels") + "." + name)
                   ?? viewType.Assembly.GetType(ns + "." + name);
        }

        /// <summary>
        /// The stub has no AutoWireViewModel attached property, unlike Prism's locator, so views
        /// placed through regions are not given a view model by it.
        /// </summary>
        internal static void AutoWire(FrameworkElement view, Func<Type, object> factory)
        {
            var viewModelType = GetViewModelType(view.GetType());
            if (viewModelType != null) view.DataContext = factory(viewModelType);
        }
    }
}

namespace Prism.Regions
{
    public interface IRegionMemberLifetime
    {
        bool KeepAlive { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ViewSortHintAttribute : Attribute
    {
        public ViewSortHintAttribute(string hint) => Hint = hint;
        public string Hint { get; }
    }

    public class NavigationParameters : ParametersBase { }

    public class NavigationContext
    {
        public NavigationContext(NavigationParameters parameters) => Parameters = parameters ?? new NavigationParameters();

        public NavigationParameters Parameters { get; }
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);
        bool IsNavigationTarget(NavigationContext navigationContext);
        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    /// <summary>
    /// Prism's IRegion also exposes Views, ActiveViews, Add, Remove, Deactivate and
    /// RequestNavigate; through Regions[name] this stub offers only RemoveAll and Activate.
    /// </summary>
    public interface IRegion
    {
        void RemoveAll();
        void Activate(object view);
    }

    public interface IRegionCollection
    {
        IRegion this[string regionName] { get; }
        bool ContainsRegionWithName(string regionName);
        bool Remove(string regionName);
    }

    public interface IRegionViewRegistry
    {
        void RegisterViewWithRegion(string regionName, Type viewType);
        void RegisterViewWithRegion(string regionName, Func<object> getContentDelegate);
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }
        IRegionManager RegisterViewWithRegion(string regionName, Func<object> getContentDelegate);
        /// <summary>Shows the view registered for navigation under target in the region (waits for the region if it does not exist yet).</summary>
        void RequestNavigate(string regionName, string target, NavigationParameters parameters = null);
    }

    internal sealed class Region : IRegion
    {
        private readonly List<object> _views = new();
        private readonly DependencyObject _host;
        private readonly IContainerProvider _container;

        public Region(string name, DependencyObject host, IContainerProvider container)
        {
            Name = name;
            _host = host;
            _container = container;
        }

        public string Name { get; }
        public object ActiveView => _host switch
        {
            ContentControl content => content.Content,
            Selector selector => selector.SelectedItem,
            _ => null
        };

        internal bool IsHostedBy(DependencyObject host) => ReferenceEquals(_host, host);

        public void Add(object view)
        {
            if (view == null || _views.Contains(view)) return;
            _views.Add(view);
            switch (_host)
            {
                case ContentControl content:
                    if (content.Content == null) Activate(view);
                    break;
                case ItemsControl items:
                    items.Items.Insert(IndexFor(view, items.Items), view);
                    break;
            }
        }

        // Hinted views in ordinal hint order, then unhinted ones in the order they came.
        private static int IndexFor(object view, IList items)
        {
            var hint = Hint(view);
            if (hint == null) return items.Count;
            for (var i = 0; i < items.Count; i++)
            {
                var other = Hint(items[i]);
                if (other == null || string.CompareOrdinal(hint, other) < 0) return i;
            }
            return items.Count;
        }

        private static string Hint(object view) => view?.GetType().GetCustomAttribute<ViewSortHintAttribute>()?.Hint;

        public void Remove(object view)
        {
            if (!_views.Remove(view)) return;
            switch (_host)
            {
                case ContentControl content when ReferenceEquals(content.Content, view):
                    content.Content = null;
                    break;
                case ItemsControl items:
                    items.Items.Remove(view);
                    break;
            }
        }

        public void RemoveAll()
        {
            foreach (var view in _views.ToArray()) Remove(view);
        }

        public void Activate(object view)
        {
            if (!_views.Contains(view)) Add(view);
            switch (_host)
            {
                case ContentControl content when !ReferenceEquals(content.Content, view):
                    var previous = content.Content;
                    content.Content = view;
                    // Only IRegionMemberLifetime on the view or its DataContext is read; Prism's
                    // RegionMemberLifetime attribute is not honoured by this stub.
                    if (previous != null && !KeepAlive(previous)) _views.Remove(previous);
                    break;
                case Selector selector:
                    selector.SelectedItem = view;
                    break;
            }
        }

        private static bool KeepAlive(object view)
            => !(view is IRegionMemberLifetime { KeepAlive: false }
                 || (view as FrameworkElement)?.DataContext is IRegionMemberLifetime { KeepAlive: false });

        private static IEnumerable<INavigationAware> NavigationAware(object view)
        {
            if (view is INavigationAware aware) yield return aware;
            if ((view as FrameworkElement)?.DataContext is INavigationAware model && !ReferenceEquals(model, view)) yield return model;
        }

        /// <summary>
        /// The target is compared as a plain type or registration name: a query string, which Prism
        /// parses from the target, is not split off, and there is no IConfirmNavigationRequest
        /// veto, journal or navigation callback here.
        /// </summary>
        public void RequestNavigate(string target, NavigationParameters parameters = null)
        {
            var context = new NavigationContext(parameters);
            var view = _views.FirstOrDefault(v => (v.GetType().Name == target || v.GetType().FullName == target)
                                                   && NavigationAware(v).All(n => n.IsNavigationTarget(context)))
                       ?? _container.Resolve(typeof(object), target);
            var active = ActiveView;
            if (active != null && !ReferenceEquals(active, view))
                foreach (var aware in NavigationAware(active)) aware.OnNavigatedFrom(context);
            Activate(view);
            foreach (var aware in NavigationAware(view)) aware.OnNavigatedTo(context);
        }
    }

    internal sealed class RegionCollection : IRegionCollection
    {
        private readonly Dictionary<string, Region> _regions = new();

        public IRegion this[string regionName]
            => _regions.TryGetValue(regionName, out var region)
                ? region
                : throw new KeyNotFoundException($"The region manager does not contain the region '{regionName}'.");

        internal Region Find(string regionName) => _regions.GetValueOrDefault(regionName);
        /// <summary>
        /// A second region with the same name replaces the first here; Prism's region collection
        /// throws when a name is registered twice.
        /// </summary>
        internal void Add(Region region) => _regions[region.Name] = region;
        public bool ContainsRegionWithName(string regionName) => _regions.ContainsKey(regionName);
        public bool Remove(string regionName) => _regions.Remove(regionName);
    }

    public class RegionManager : IRegionManager, IRegionViewRegistry
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
            "RegionManager", typeof(IRegionManager), typeof(RegionManager), new PropertyMetadata(null));

        /// <summary>The application's region manager (set by PrismApplication); used where no element names one.</summary>
        internal static RegionManager Default;

        private readonly IContainerProvider _container;
        private readonly RegionCollection _regions = new();
        private readonly Dictionary<string, List<Func<object>>> _registry = new();
        private readonly Dictionary<string, (string Target, NavigationParameters Parameters)> _pendingNavigation = new();

        public RegionManager(IContainerProvider container) => _container = container;

        public IRegionCollection Regions => _regions;

        public static string GetRegionName(DependencyObject obj) => (string)obj.GetValue(RegionNameProperty);
        public static void SetRegionName(DependencyObject obj, string value) => obj.SetValue(RegionNameProperty, value);
        public static IRegionManager GetRegionManager(DependencyObject obj) => (IRegionManager)obj.GetValue(RegionManagerProperty);
        public static void SetRegionManager(DependencyObject obj, IRegionManager value) => obj.SetValue(RegionManagerProperty, value);

        public IRegionManager RegisterViewWithRegion(string regionName, Type viewType)
            => RegisterViewWithRegion(regionName, () => _container.Resolve(viewType));

        public IRegionManager RegisterViewWithRegion(string regionName, Func<object> getContentDelegate)
        {
            if (!_registry.TryGetValue(regionName, out var factories)) _registry[regionName] = factories = new List<Func<object>>();
            factories.Add(getContentDelegate);
            _regions.Find(regionName)?.Add(getContentDelegate());
            return this;
        }

        void IRegionViewRegistry.RegisterViewWithRegion(string regionName, Type viewType) => RegisterViewWithRegion(regionName, viewType);
        void IRegionViewRegistry.RegisterViewWithRegion(string regionName, Func<object> getContentDelegate) => RegisterViewWithRegion(regionName, getContentDelegate);

        public void RequestNavigate(string regionName, string target, NavigationParameters parameters = null)
        {
            var region = _regions.Find(regionName);
            // Prism reports a failed navigation when the region does not exist; this stub instead
            // keeps the last request for that name, replacing earlier ones, and runs it in
            // CreateRegion.
            if (region != null) region.RequestNavigate(target, parameters);
            else _pendingNavigation[regionName] = (target, parameters);
        }

        private void CreateRegion(string regionName, DependencyObject host)
        {
            if (_regions.Find(regionName)?.IsHostedBy(host) == true) return;
            var region = new Region(regionName, host, _container);
            _regions.Add(region);
            if (_registry.TryGetValue(regionName, out var factories))
                foreach (var factory in factories.ToArray()) region.Add(factory());
            if (_pendingNavigation.Remove(regionName, out var pending)) region.RequestNavigate(pending.Target, pending.Parameters);
        }

        // A region is made at once when the element (or an ancestor) names a manager or is already loaded,
        // else when it is loaded, so that it finds the manager of the window it sits in.
        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is not string name || name.Length == 0 || DesignerProperties.GetIsInDesignMode(d)) return;
            var manager = FindManager(d);
            // When no ancestor names a manager, the stub falls back to the application's Default
            // manager; Prism registers a region only with a manager found on the element or its
            // ancestors.
            if (manager != null || d is not FrameworkElement { IsLoaded: false } element)
            {
                (manager ?? Default)?.CreateRegion(name, d);
                return;
            }
            RoutedEventHandler loaded = null;
            loaded = (_, _) =>
            {
                element.Loaded -= loaded;
                if (GetRegionName(element) is { Length: > 0 } current) (FindManager(element) ?? Default)?.CreateRegion(current, element);
            };
            element.Loaded += loaded;
        }

        private static RegionManager FindManager(DependencyObject element)
        {
            for (var current = element; current != null;
                 current = LogicalTreeHelper.GetParent(current) ?? (current is Visual ? VisualTreeHelper.GetParent(current) : null))
                if (GetRegionManager(current) is RegionManager manager) return manager;
            return null;
        }
    }
}
