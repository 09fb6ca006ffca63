/*
 * Code-behind for a user control whose constructor only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace PortableLumberGrader.View
{
    /// <summary>
    /// AudioDeviceView.xaml の相互作用ロジック
    /// </summary>
    public partial class AudioDeviceView : UserControl
    {
        public AudioDeviceView()
        {
            InitializeComponent();
        }
    }
}
