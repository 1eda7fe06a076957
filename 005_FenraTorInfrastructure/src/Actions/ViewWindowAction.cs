/*
 * Shows a view in its own window in response to a Prism interaction request. Invoke accepts only
 * InteractionRequestedEventArgs and builds a wrapper Window bound to the notification.
 * PrepareContentForWindow then creates the view from UserViewType, and Invoke applies the size,
 * placement and topmost settings from the dependency properties before showing the window modally
 * or not. The request's callback runs once, from the window's Closed handler. A view or view model
 * implementing IInteractionRequestAware can close the window through FinishInteraction, which
 * leads to that same callback.
 */
using System;
using System.Windows;
using System.Windows.Interactivity;
using Prism.Interactivity.InteractionRequest;

namespace FenraTor.Infrastructure.Actions
{
    public class ViewWindowAction : TriggerAction<FrameworkElement>
    {
        /// <summary>
        /// Registered with no metadata, so an unset value is the zero value of its type. The same
        /// holds for the other properties registered with null metadata, so Width and Height
        /// default to 0.
        /// </summary>
        public static readonly DependencyProperty ResizeModeProperty =
            DependencyProperty.Register(nameof(ResizeMode), typeof(ResizeMode), typeof(ViewWindowAction), null);

        public ResizeMode ResizeMode
        {
            get => (ResizeMode) GetValue(ResizeModeProperty);
            set => SetValue(ResizeModeProperty, value);
        }

        public static readonly DependencyProperty WindowStartupLocationProperty =
            DependencyProperty.Register(nameof(WindowStartupLocation), typeof(WindowStartupLocation), typeof(ViewWindowAction),
                new FrameworkPropertyMetadata());

        public static readonly DependencyProperty IsModalProperty =
            DependencyProperty.Register(nameof(IsModal), typeof(bool), typeof(ViewWindowAction), null);

        public bool IsModal
        {
            get => (bool) GetValue(IsModalProperty);
            set => SetValue(IsModalProperty, value);
        }

        public static readonly DependencyProperty TopMostProperty =
            DependencyProperty.Register(nameof(TopMost), typeof(bool), typeof(ViewWindowAction), null);

        public static readonly DependencyProperty CenterOverAssociatedObjectProperty =
            DependencyProperty.Register(nameof(CenterOverAssociatedObject), typeof(bool), typeof(ViewWindowAction), null);

        public static readonly DependencyProperty FullScreenProperty =
            DependencyProperty.Register(nameof(FullScreen), typeof(bool), typeof(ViewWindowAction), null);

        public static readonly DependencyProperty HeightProperty =
            DependencyProperty.Register(nameof(Height), typeof(int), typeof(ViewWindowAction), null);

        public int Height
        {
            get => (int) GetValue(HeightProperty);
            set => SetValue(HeightProperty, value);
        }

        public static readonly DependencyProperty WidthProperty =
            DependencyProperty.Register(nameof(Width), typeof(int), typeof(ViewWindowAction), null);

        public int Width
        {
            get => (int) GetValue(WidthProperty);
            set => SetValue(WidthProperty, value);
        }

        public bool TopMost
        {
            get => (bool) GetValue(TopMostProperty);
            set => SetValue(TopMostProperty, value);
        }

        public bool CenterOverAssociatedObject
        {
            get => (bool) GetValue(CenterOverAssociatedObjectProperty);
            set => SetValue(CenterOverAssociatedObjectProperty, value);
        }

        public WindowStartupLocation WindowStartupLocation
        {
            get => (WindowStartupLocation) GetValue(WindowStartupLocationProperty);
            set => SetValue(WindowStartupLocationProperty, value);
        }

        public bool FullScreen
        {
            get => (bool) GetValue(FullScreenProperty);
            set => SetValue(FullScreenProperty, value);
        }

        public static readonly DependencyProperty UserViewTypeProperty = DependencyProperty.Register(nameof(UserViewType), typeof(Type),
            typeof(ViewWindowAction), null);

        public Type UserViewType
        {
            get => (Type) GetValue(UserViewTypeProperty);
            set => SetValue(UserViewTypeProperty, value);
        }

        protected override void Invoke(object parameter)
        {
            // Any other parameter type, or a missing UserViewType, returns without creating a
            // window.
            if (!(parameter is InteractionRequestedEventArgs args) || UserViewType == null) return;

            // DataContext starts as the notification and may be replaced by
            // PrepareContentForWindow. Height is capped at 95% of the primary screen, for example
            // 1026 on a 1080-pixel screen, and width at the full screen width.
            var wrapperWindow = new Window
                                {
                                    DataContext = args.Context,
                                    Title = args.Context.Title,
                                    MaxHeight = SystemParameters.PrimaryScreenHeight * 0.95,
                                    MaxWidth = SystemParameters.PrimaryScreenWidth,
                                };

            PrepareContentForWindow(args.Context, wrapperWindow);

            // Zero means unset. Width 600 with Height 0 gives a 600-wide window whose height
            // follows the content; the reverse case fixes the height and fits the width. When both
            // are set, SizeToContent is left untouched.
            if (Width != 0)
            {
                wrapperWindow.Width = Width;

                if (Height == 0)
                    wrapperWindow.SizeToContent = SizeToContent.Height;
            }

            if (Height != 0)
            {
                wrapperWindow.Height = Height;

                if (Width == 0)
                    wrapperWindow.SizeToContent = SizeToContent.Width;
            }


            // With neither set, the window sizes to its content in both directions, still bounded
            // by the Max values.
            if (Height == 0 && Width == 0)
                wrapperWindow.SizeToContent = SizeToContent.WidthAndHeight;


            var callback = args.Callback;

            // Unsubscribes itself and detaches the view before invoking the request callback, so
            // the callback runs once per window and the window no longer holds the view as
            // Content.
            void ClosedHandler(object o, EventArgs e)
            {
                wrapperWindow.Closed -= ClosedHandler;
                wrapperWindow.Content = null;
                callback?.Invoke();
            }

            wrapperWindow.Closed += ClosedHandler;

            wrapperWindow.ResizeMode = ResizeMode;
            wrapperWindow.WindowStartupLocation = WindowStartupLocation;
            wrapperWindow.Topmost = TopMost;
            // Centering waits for the first SizeChanged, when ActualWidth and ActualHeight are
            // known, then unsubscribes so that later resizes keep the window where it is.
            if (CenterOverAssociatedObject && AssociatedObject != null)
            {
                void Handler(object o, SizeChangedEventArgs e)
                {
                    wrapperWindow.SizeChanged -= Handler;
                    var owner = AssociatedObject;
                    // PointToScreen throws for an element that is not connected to a
                    // PresentationSource, so an unattached owner skips centering. Example: an
                    // owner at screen (100, 200) sized 800×600 and a window of 400×300 give Top
                    // 350 and Left 300.
                    if (PresentationSource.FromVisual(owner) != null)
                    {
                        var position = owner.PointToScreen(new Point(0d, 0d));
                        wrapperWindow.Top = position.Y + (owner.ActualHeight - wrapperWindow.ActualHeight) / 2;
                        wrapperWindow.Left = position.X + (owner.ActualWidth - wrapperWindow.ActualWidth) / 2;
                    }
                }

                wrapperWindow.SizeChanged += Handler;
            }

            if (FullScreen)
                wrapperWindow.WindowState = WindowState.Maximized;

            // ShowDialog blocks until the window closes. An exception escaping it is logged and
            // rethrown with its original stack.
            if (IsModal)
                try
                {
                    wrapperWindow.ShowDialog();
                }
                catch (Exception e)
                {
                    FenraTorEventSource.Log.Error(e.Message);
                    throw;
                }
            else
            {
                // Show returns at once; the callback runs later from ClosedHandler.
                wrapperWindow.Show();
            }
        }


        protected void PrepareContentForWindow(INotification notification, Window wrapperWindow)
        {
            FrameworkElement frameworkElement = null;
            // For view-model content, the method first looks for a public constructor taking the
            // content's runtime type and passes the content in.
            if (notification.Content is Interfaces.IViewModel || notification.Content is Prism.Mvvm.BindableBase)
            {
                var constructor =
                    UserViewType.GetConstructor(new[] {notification.Content.GetType()});

                if (constructor != null)
                    frameworkElement = (FrameworkElement) constructor.Invoke(new[] {notification.Content});
            }

            // Otherwise the view is resolved from the Unity container found through the service
            // locator; if no container is returned, the window gets null content. The window's
            // DataContext is then set to view-model content, while any other content leaves it as
            // the notification.
            if (frameworkElement == null)
            {
                frameworkElement = (FrameworkElement) CommonServiceLocator.ServiceLocator.Current.GetInstance<Unity.IUnityContainer>()
                    ?.Resolve(UserViewType, null);
                if (notification.Content is Interfaces.IViewModel || notification.Content is Prism.Mvvm.BindableBase)
                    wrapperWindow.DataContext = notification.Content;
            }

            wrapperWindow.Content = frameworkElement;

            // Both the view and its DataContext may receive the notification and a
            // FinishInteraction that closes the window, which in turn fires the Closed callback.
            if (frameworkElement is IInteractionRequestAware view)
            {
                view.Notification = notification;
                view.FinishInteraction = () => { wrapperWindow.Close(); };
            }

            if (frameworkElement?.DataContext is IInteractionRequestAware viewViewModel)
            {
                viewViewModel.Notification = notification;
                viewViewModel.FinishInteraction = () => { wrapperWindow.Close(); };
            }
        }
    }
}
