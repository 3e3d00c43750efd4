// Stand-in for the maker's styled WPF progress bar (DentalGUIHelper.ExostyleProgressBar in its DentalHelperLib assembly): the plain WPF ProgressBar.
namespace DentalGUIHelper
{
    public class ExostyleProgressBar : System.Windows.Controls.ProgressBar
    {
    }
}
