// Stand-in for the maker's message boxes (DentalConfig.ExoMessageBox, SolverenMessageBox, MultiMessageBox): the message goes to standard error and the default answer comes back; nothing is shown.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DentalConfig
{
    /// <summary>
    /// The maker's message box. Its WPF enums appear only in the signatures (as the callers pass them); the bodies
    /// use no WPF code. The answer is the one closing the box gives: OK for an OK box, No for Yes/No, else Cancel.
    /// </summary>
    public static class ExoMessageBox
    {
        /// <summary>A plain message (no WPF types, so callers that only inform keep working without WPF).</summary>
        public static void Show(string message) => MessageBoxOutput.Write(null, message);

        public static MessageBoxResult Show(string message, string caption, MessageBoxButton button) => MessageBoxOutput.Answer(caption, message, button);

        public static MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage icon) => MessageBoxOutput.Answer(caption, message, button);
    }

    /// <summary>The maker's second message box; the same as <see cref="ExoMessageBox"/>.</summary>
    public static class SolverenMessageBox
    {
        public static void Show(string message) => MessageBoxOutput.Write(null, message);

        public static MessageBoxResult Show(string message, string caption, MessageBoxButton button) => MessageBoxOutput.Answer(caption, message, button);

        public static MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage icon) => MessageBoxOutput.Answer(caption, message, button);
    }

    /// <summary>One choice of a <see cref="MultiMessageBox"/>: a title, a description and an icon.</summary>
    public class MultiMessageBoxItemData
    {
        public MultiMessageBoxItemData(string title, string description, object icon = null)
        {
            Title = title;
            Description = description;
            Icon = icon;
        }

        public string Title { get; }
        public string Description { get; }
        /// <summary>The icon (a WPF image in the CAD); kept as object.</summary>
        public object Icon { get; }
    }

    /// <summary>
    /// A question with several buttons, answered by the index of the button. The stand-in answers with the last
    /// button: every caller puts its declining choice (Cancel, No) last.
    /// </summary>
    public static class MultiMessageBox
    {
        /// <summary>Message and buttons are translation keys.</summary>
        public static int Show(string messageKey, string[] buttonKeys) =>
            MessageBoxOutput.Choose(null, ConfigBase.Translation[messageKey], (buttonKeys ?? new string[0]).Select(k => ConfigBase.Translation[k]).ToList());

        public static int Show(string message, List<MultiMessageBoxItemData> items) =>
            MessageBoxOutput.Choose(null, message, (items ?? new List<MultiMessageBoxItemData>()).Select(i => i?.Title).ToList());

        /// <summary>Title, message and buttons are translation keys; owner is the window it would belong to.</summary>
        public static int Show(string titleKey, string messageKey, object owner, MessageBoxImage icon, params string[] buttonKeys) =>
            MessageBoxOutput.Choose(ConfigBase.Translation[titleKey], ConfigBase.Translation[messageKey], (buttonKeys ?? new string[0]).Select(k => ConfigBase.Translation[k]).ToList());
    }

    internal static class MessageBoxOutput
    {
        internal static void Write(string caption, string message) =>
            Console.Error.WriteLine(string.IsNullOrEmpty(caption) ? "[message] " + message : "[message] " + caption + ": " + message);

        internal static MessageBoxResult Answer(string caption, string message, MessageBoxButton button)
        {
            Write(caption, message);
            switch (button)
            {
                case MessageBoxButton.OK: return MessageBoxResult.OK;
                case MessageBoxButton.YesNo: return MessageBoxResult.No;
                default: return MessageBoxResult.Cancel;
            }
        }

        internal static int Choose(string caption, string message, List<string> buttons)
        {
            Write(caption, message + (buttons.Count > 0 ? " [" + string.Join(" | ", buttons) + "]" : ""));
            return buttons.Count - 1;
        }
    }
}
