/*
 * Code-behind for the record tab; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PortableLumberGrader.View
{
    public partial class RecordTabView : UserControl
    {
        public RecordTabView()
        {
            this.InitializeComponent();
        }
    }
}
