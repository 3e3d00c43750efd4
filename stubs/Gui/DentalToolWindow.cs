// Stand-in for the maker's WPF tool window and GUI helpers (DentalGUIHelper.DentalToolWindow, VisualTreeConfigurator, BackgroundHourGlassHolder): a plain WPF window around the content; styling and wait cursor do nothing.
using System;
using System.Windows;

namespace DentalGUIHelper
{
    /// <summary>A WPF window showing content with a title, owned by the CAD window (runs only where WPF runs).</summary>
    public class DentalToolWindow : Window
    {
        /// <summary>icon and tag are kept for the maker's options and not used; sizeToContent fits the window to the content.</summary>
        public DentalToolWindow(Window owner, object icon, FrameworkElement content, string title, object tag, bool sizeToContent)
        {
            if (owner != null) Owner = owner;
            Content = content;
            Title = title;
            Tag = tag;
            if (sizeToContent) SizeToContent = SizeToContent.WidthAndHeight;
        }
    }

    /// <summary>Applies the CAD's styling and translations to a WPF element tree; the stand-in leaves the tree as it is.</summary>
    public static class VisualTreeConfigurator
    {
        public static void Walk(object root) { }
    }

    /// <summary>A wait indication while background work runs (<c>using (new BackgroundHourGlassHolder())</c>); shows nothing.</summary>
    public sealed class BackgroundHourGlassHolder : IDisposable
    {
        public void Dispose() { }
    }
}
