/*
 * Code-behind for a user control whose XAML holds only a named, childless Grid.
 */
using System.Windows;
using System.Windows.Controls;

namespace AspectAnalyzerDesktop.Controls
{
    /// <summary>
    /// Interaction logic for EmptyControl.xaml
    /// </summary>
    public partial class EmptyControl : UserControl
    {
        public EmptyControl()
        {
            // Builds the XAML tree, creating MainGrid.
            InitializeComponent();
        }
    }
}
