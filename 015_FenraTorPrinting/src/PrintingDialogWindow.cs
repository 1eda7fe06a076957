/*
 * Hosts Prism dialogs in a resizable window centred on its owner, starting at 800 by 900 but
 * capped to the primary screen. The explicit IDialogWindow members forward to the matching Window
 * members so Prism can drive the window, and content implementing IDisposable is disposed when the
 * window closes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Prism.Services.Dialogs;

namespace FenraTor.Printing
{
   public class PrintingDialogWindow : Window, IDialogWindow
   {
      public PrintingDialogWindow()
      {
         Width = 800;
         Height = 900;
         // Example: a 900-pixel-high primary screen caps the height at 855, below the 900 start
         // height.
         MaxHeight = SystemParameters.PrimaryScreenHeight * 0.95;
         MaxWidth = SystemParameters.PrimaryScreenWidth;
         ResizeMode = ResizeMode.CanResizeWithGrip;
         WindowStartupLocation = WindowStartupLocation.CenterOwner;
         this.SetBinding(TitleProperty, new Binding("Title"));
         // Resource references follow later changes of these brushes, such as a theme switch,
         // while the window is open.
         this.SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
         this.SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
      }

      public IDialogResult Result { get; set; }

      /// <summary>
      /// The content is disposed before base.OnClosed raises Closed.
      /// </summary>
      protected override void OnClosed(System.EventArgs e)
      {
         (Content as System.IDisposable)?.Dispose();
         base.OnClosed(e);
      }

      object IDialogWindow.Content { get => Content; set => Content = value; }
      void IDialogWindow.Close() => Close();
      Window IDialogWindow.Owner { get => Owner; set => Owner = value; }
      void IDialogWindow.Show() => Show();
      bool? IDialogWindow.ShowDialog() => ShowDialog();
      object IDialogWindow.DataContext { get => DataContext; set => DataContext = value; }
      event RoutedEventHandler IDialogWindow.Loaded { add => Loaded += value; remove => Loaded -= value; }
      event System.EventHandler IDialogWindow.Closed { add => Closed += value; remove => Closed -= value; }
      event CancelEventHandler IDialogWindow.Closing { add => Closing += value; remove => Closing -= value; }
      Style IDialogWindow.Style { get => Style; set => Style = value; }
   }
}
