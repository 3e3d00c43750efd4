// Replacement for the maker's menu helpers in DentalHelperLib (ExoToolStripRenderer, ToolStripHelper, ProcessorContextMenuManager): the plain Windows Forms renderer, translation of menu texts, nothing else to remove.
using System.Drawing;
using System.Windows.Forms;

namespace DentalHelperLib
{
    /// <summary>The CAD's menu renderer: here the plain Windows Forms one, and a bold headline font.</summary>
    public class ExoToolStripRenderer : ToolStripProfessionalRenderer
    {
        public static ExoToolStripRenderer Instance { get; } = new ExoToolStripRenderer();

        public static Font DefaultMenuItemFontHeadlineBold { get; } = new Font(SystemFonts.MenuFont, FontStyle.Bold);
    }

    public static class ToolStripHelper
    {
        /// <summary>
        /// Gives the menu the CAD's renderer and translates the item texts (with subitems when recursive). The place the
        /// menu will be shown and the icon switch only matter for the CAD's own icons, which are not here.
        /// </summary>
        public static void ApplyStyleIconsAndTextTranslations(ToolStrip menu, bool recursive, Point? whereItWillBeShown = null, bool applyIcons = true)
        {
            if (menu == null) return;
            ApplyRenderer(menu);
            Translate(menu.Items, recursive);
        }

        /// <summary>Handler for the viewer's OnContextMenuImmediatlyBeforeShow: the CAD's renderer and nothing more.</summary>
        public static void OnContextMenuImmediatlyBeforeShowApplyMinimalStyling(object sender, ContextMenuStrip contextMenu)
        {
            if (contextMenu != null) ApplyRenderer(contextMenu);
        }

        private static void ApplyRenderer(ToolStrip menu)
        {
            if (menu.RenderMode != ToolStripRenderMode.Custom) menu.Renderer = ExoToolStripRenderer.Instance;
        }

        private static void Translate(ToolStripItemCollection items, bool recursive)
        {
            foreach (ToolStripItem item in items)
            {
                string text = item.Text;
                if (!string.IsNullOrEmpty(text) && DentalConfig.ConfigBase.Translation.TryTranslate(text, ref text)) item.Text = text;
                if (recursive && item is ToolStripDropDownItem dropDown && dropDown.HasDropDownItems) Translate(dropDown.DropDownItems, true);
            }
        }
    }

    /// <summary>Removes the entries the CAD's viewer adds to object menus that the nesting does not want; the stand-in viewer adds none.</summary>
    public static class ProcessorContextMenuManager
    {
        public static void RemoveUndesiredViewerEntries(ToolStripItemCollection items) { }
    }
}
