/*
 * Code-behind for a settings window; all its text boxes and the save button come from the XAML
 * layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace AspectAnalyzerDesktop.Forms
{
    /// <summary>
    /// Interaction logic for SlaveSettings.xaml
    /// </summary>
    public partial class SlaveSettings : Window
    {
        public SlaveSettings()
        {
            // Loads the markup, so the named controls exist only after this call returns.
            InitializeComponent();
        }
    }
}
