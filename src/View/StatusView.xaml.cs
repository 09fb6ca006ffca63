/*
 * Code-behind for a user control that only loads its XAML layout on construction.
 */
using System.Windows.Controls;

namespace PortableLumberGrader.View
{
    /// <summary>
    /// StatusView.xaml の相互作用ロジック
    /// </summary>
    public partial class StatusView : UserControl
    {
        public StatusView()
        {
            InitializeComponent();
        }
    }
}
