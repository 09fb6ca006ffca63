/*
 * Code-behind for the results view; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PortableLumberGrader.View
{
    public partial class ResultsView : UserControl
    {
        public ResultsView()
        {
            this.InitializeComponent();
        }
    }
}
