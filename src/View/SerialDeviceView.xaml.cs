/*
 * Code-behind for the serial device control; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PortableLumberGrader.View
{
    public partial class SerialDeviceView : UserControl
    {
        public SerialDeviceView()
        {
            this.InitializeComponent();
        }
    }
}
