// Replacement for the maker's DentalGUIHelper.SaveFileDialog: a real Windows Forms save dialog behind the WPF-style members the module uses.
using System;
using System.Windows.Forms;

namespace DentalGUIHelper
{
    /// <summary>The Windows Forms save dialog with a WPF-style ShowDialog (true: saved, false: cancelled).</summary>
    public class SaveFileDialog : IDisposable
    {
        private readonly System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog();

        public string FileName { get => dialog.FileName; set => dialog.FileName = value; }
        public string DefaultExt { get => dialog.DefaultExt; set => dialog.DefaultExt = value; }
        public string Filter { get => dialog.Filter; set => dialog.Filter = value; }
        public bool OverwritePrompt { get => dialog.OverwritePrompt; set => dialog.OverwritePrompt = value; }
        public bool AddExtension { get => dialog.AddExtension; set => dialog.AddExtension = value; }

        public bool? ShowDialog() => dialog.ShowDialog() == DialogResult.OK;

        public void Dispose() => dialog.Dispose();
    }
}
