/*
 * A 16-pixel image that loads a light or dark variant of a packed resource icon, chosen by a theme
 * resource. IsDark follows the ThemeResourceKey dynamic resource. A change to Icon or IsDark
 * rebuilds Source by putting "Dark/" or "Light/" before the file name and loading the resulting
 * pack URI. Bitmaps are frozen and cached in a static dictionary shared by every instance, and a
 * shared sealed style dims disabled icons to 45% opacity.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenraTor.Infrastructure.Controls
{
   public sealed class ThemedIcon : Image
   {
      public ThemedIcon()
      {
         Width = 16;
         Height = 16;
         Stretch = Stretch.Uniform;
         SnapsToDevicePixels = true;
         Style = IconStyle;
         // A dynamic resource reference, so changing the value stored under ThemeResourceKey
         // reruns RefreshSource on each icon that resolves it.
         SetResourceReference(IsDarkProperty, ThemeResourceKey);
      }

      public const string ThemeResourceKey = "FenraTor.Icons.UseDarkVariants";

      public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon),
         typeof(string), typeof(ThemedIcon), new PropertyMetadata(null, RefreshSource));

      public static readonly DependencyProperty IsDarkProperty = DependencyProperty.Register(nameof(IsDark),
         typeof(bool), typeof(ThemedIcon), new PropertyMetadata(false, RefreshSource));

      private static readonly Dictionary<string, BitmapSource> Images = new();
      private static readonly Style IconStyle = CreateIconStyle();

      public string Icon
      {
         get => (string)GetValue(IconProperty);
         set => SetValue(IconProperty, value);
      }

      public bool IsDark
      {
         get => (bool)GetValue(IsDarkProperty);
         set => SetValue(IsDarkProperty, value);
      }

      private static void RefreshSource(DependencyObject sender, DependencyPropertyChangedEventArgs args)
      {
         var icon = (ThemedIcon)sender;
         // A null, empty or whitespace path clears the image instead of throwing.
         if (string.IsNullOrWhiteSpace(icon.Icon))
         {
            icon.Source = null;
            return;
         }

         // Needs a leading slash and ";component/" at index 2 or later, so at least one character
         // of assembly name sits between them.
         if (!icon.Icon.StartsWith("/", StringComparison.Ordinal) ||
             icon.Icon.IndexOf(";component/", StringComparison.OrdinalIgnoreCase) < 2)
         {
            throw new ArgumentException(
               "Icon must be an assembly-qualified resource path, for example /FenraTor.Dialog;component/Resources/Icons/calendar_32.png.",
               nameof(Icon));
         }

         var variantDirectory = icon.IsDark ? "Dark/" : "Light/";
         // For example, /FenraTor.Dialog;component/Resources/Icons/calendar_32.png with IsDark
         // becomes /FenraTor.Dialog;component/Resources/Icons/Dark/calendar_32.png.
         var resourcePath = icon.Icon.Insert(icon.Icon.LastIndexOf('/') + 1, variantDirectory);
         var uri = "pack://application:,,," + resourcePath;
         // The cache key is the full pack URI, so each variant of a path is loaded once; OnLoad
         // reads the whole image during EndInit, and Freeze lets the cached bitmap be shared
         // across icons.
         lock (Images)
         {
            if (!Images.TryGetValue(uri, out var image))
            {
               var bitmap = new BitmapImage();
               bitmap.BeginInit();
               bitmap.CacheOption = BitmapCacheOption.OnLoad;
               bitmap.UriSource = new Uri(uri, UriKind.Absolute);
               bitmap.EndInit();
               bitmap.Freeze();
               image = bitmap;
               Images.Add(uri, image);
            }

            icon.Source = image;
         }
      }

      private static Style CreateIconStyle()
      {
         var style = new Style(typeof(ThemedIcon));
         var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
         // Setting Style in the constructor keeps this trigger in force unless a caller replaces
         // Style.
         disabled.Setters.Add(new Setter(OpacityProperty, 0.45));
         style.Triggers.Add(disabled);
         style.Seal();
         return style;
      }
   }
}
