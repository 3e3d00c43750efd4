// Stand-in for the maker's notifications (DentalGUIHelper.ExoNotification, SolverenNotification): the text goes to standard error; nothing is shown.
using System;
using System.Windows;

namespace DentalGUIHelper
{
    /// <summary>A notification in the corner of the CAD window. Content and title may be translation keys.</summary>
    public static class ExoNotification
    {
        /// <summary>iconType (a WPF enum, in the signature only) and must_be_dismissed_by_hand only matter on screen.</summary>
        public static void Show(string content, string title, MessageBoxImage iconType, bool must_be_dismissed_by_hand = false) =>
            Console.Error.WriteLine("[notification] " + DentalConfig.ConfigBase.Translation[title ?? ""] + ": " + DentalConfig.ConfigBase.Translation[content ?? ""]);
    }

    /// <summary>The maker's second notification; the same as <see cref="ExoNotification"/>.</summary>
    public static class SolverenNotification
    {
        public static void Show(string content, string title, MessageBoxImage iconType, bool must_be_dismissed_by_hand = false) =>
            ExoNotification.Show(content, title, iconType, must_be_dismissed_by_hand);
    }
}
