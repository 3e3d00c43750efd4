// Replacement for the maker's DentalHelperLib menu renderer: the plain Windows Forms renderer and a bold headline font.
using System.Drawing;
using System.Windows.Forms;

namespace DentalHelperLib
{
    public class SolverenToolStripRenderer : ToolStripProfessionalRenderer
    {
        public static SolverenToolStripRenderer Instance { get; } = new SolverenToolStripRenderer();

        public static Font DefaultMenuItemFontHeadlineBold { get; } = new Font(SystemFonts.MenuFont, FontStyle.Bold);
    }
}
