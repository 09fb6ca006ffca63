/*
 * Code-behind for this force display control; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PortableLumberGrader.View
{
    public partial class RinstrumForceView : UserControl
    {
        public RinstrumForceView()
        {
            this.InitializeComponent();
        }
    }
}
