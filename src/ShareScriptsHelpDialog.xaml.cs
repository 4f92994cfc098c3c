/*
 * A help window whose code-behind only loads its XAML and closes itself from Close_Click.
 */
using System.Windows;

namespace ConnectIVRTester
{
    public partial class ShareScriptsHelpDialog : Window
    {
        public ShareScriptsHelpDialog()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
