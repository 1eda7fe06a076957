/*
 * A Window that Prism's dialog service can host: each IDialogWindow member forwards to the
 * matching Window member.
 */
using Prism.Services.Dialogs;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace FenraTor.Infrastructure.Controls
{
	public sealed class FluentDialogWindow : Window, IDialogWindow
	{
		public FluentDialogWindow()
		{
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			// The path is resolved against DataContext, so the title comes from the dialog view
			// model's Title property.
			SetBinding(TitleProperty, new Binding("Title"));
			// Derives from the application's implicit Window style and adds size-to-content;
			// FindResource throws if no such style exists, and Application.Current must be set.
			var windowStyle = new Style(typeof(Window), (Style)Application.Current.FindResource(typeof(Window)));
			windowStyle.Setters.Add(new Setter(SizeToContentProperty, SizeToContent.WidthAndHeight));
			Style = windowStyle;
			SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
			SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
		}

		public IDialogResult? Result { get; set; }
		object? IDialogWindow.Content { get => Content; set => Content = value; }
		void IDialogWindow.Close() => Close();
		Window Prism.Services.Dialogs.IDialogWindow.Owner { get => Owner; set => Owner = value; }
		void IDialogWindow.Show() => Show();
		bool? IDialogWindow.ShowDialog() => ShowDialog();
		object? IDialogWindow.DataContext { get => DataContext; set => DataContext = value; }
		event RoutedEventHandler? IDialogWindow.Loaded { add => Loaded += value; remove => Loaded -= value; }
		event EventHandler? IDialogWindow.Closed { add => Closed += value; remove => Closed -= value; }
		event CancelEventHandler? IDialogWindow.Closing { add => Closing += value; remove => Closing -= value; }
		/// <summary>
		/// Setting Style through the interface replaces the constructed style, dropping its
		/// SizeToContent setter.
		/// </summary>
		Style? IDialogWindow.Style { get => Style; set => Style = value; }
	}
}
